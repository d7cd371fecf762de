/*
 * Holds the editable list of times of day for a schedule. Saved entries whose text parses as a
 * TimeSpan are loaded into Times. The user picks NewTime and runs AddNewTimeCmd, or removes
 * entries with RemoveTimeCmd, and each add or remove calls the supplied change action.
 * GetCreateTimes and GetEditTimes turn the current list into request objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.Schedule;
using ReactiveUI;

#nullable enable
namespace IxleZo.Schedules.Models;

class TimesM : ViewModelBase, IDisposable
{
    private readonly ObservableCollection<CreateTimeM> _times;
    private readonly User? _user;
    private readonly List<Time> _createTimes;
    private readonly List<CreateTimeM> _initTimes;
    private readonly Action? _changeAction;
    private TimeSpan? _newTime;
    private ICommand? _addNewTimeCmd;
    private ICommand? _removeTimeCmd;

    public TimesM(List<Time> times, User? user, Action changeAction)
    {
        _createTimes = times;
        _user = user;
        _changeAction = changeAction;
        _times = new ObservableCollection<CreateTimeM>();
        _initTimes = new List<CreateTimeM>();
        FillTimes();
    }

    public TimeSpan? NewTime
    {
        get => _newTime;
        set => this.RaiseAndSetIfChanged(ref _newTime, value);
    }

    public ObservableCollection<CreateTimeM> Times => _times;

    public void Dispose()
    {
        NewTime = null;
    }

    /// <summary>
    /// Can-execute is recomputed through WhenAnyValue when NewTime changes, so the command is
    /// enabled only while CanAddNewTime holds.
    /// </summary>
    public ICommand AddNewTimeCmd => _addNewTimeCmd ??= ReactiveCommand.Create(AddNewTime, this.WhenAnyValue(w => w._user, w => w.NewTime, (_, _) => CanAddNewTime()));

    private bool CanAddNewTime()
    {
        // Adding is blocked for the DBA role, when no time is picked, or for a duplicate: with
        // 08:00 already listed, picking 08:00 again gives false.
        return _user?.Role != UserRole.DBA && NewTime.HasValue && Times?.Any(w => w.Time == _newTime) != true;
    }

    private void AddNewTime()
    {
        // Checked again so that a direct Execute call still follows the same rules as the
        // can-execute gate.
        if (!CanAddNewTime())
        {
            return;
        }

        // A new entry starts enabled. Clearing NewTime afterwards also disables the command until
        // another time is chosen.
        _times.Add(new CreateTimeM(NewTime!.Value, new CreateTime { On = true }));
        NewTime = null;
        
        _changeAction?.Invoke();
    }

    public ICommand RemoveTimeCmd => _removeTimeCmd ??= ReactiveCommand.Create<CreateTimeM>(RemoveTime);

    private void RemoveTime(CreateTimeM createTimeM)
    {
        if (Times.Contains(createTimeM))
        {
            Times.Remove(createTimeM);
        }
        
        OnPropertyChanged(() => Times);
        
        _changeAction?.Invoke();
    }

    public List<CreateTime> GetCreateTimes()
    {
        return _times.Select(w => w.GetCreateTime()).ToList();
    }

    public List<Time> GetEditTimes()
    {
        return _times.Select(w => w.GetEditTime()).ToList();
    }

    private void FillTimes()
    {
        foreach (var time in _createTimes)
        {
            // An entry whose text does not parse as a TimeSpan is skipped and never reaches Times.
            if (TimeSpan.TryParse(time.Time, out var times))
            {
                _times.Add(new CreateTimeM(times, time));
                _initTimes.Add(new CreateTimeM(times, time));
            }
        }
    }
}
