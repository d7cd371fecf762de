/*
 * Wraps one timetable run record, a schedule together with its runs, for display. At construction
 * it sums the per-status counts of all runs into Stats, builds the run timestamps and copies the
 * schedule title. Tasks arrive later through FillTasks, which wraps each task info, loads its
 * images and adds it to ScheduleTasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Schedules.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Services.AppDictionariesService;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class ScheduleRunM : ViewModelBase
{
    #region seld

    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly TimetableRun _scheduleRun;

    #endregion

    #region const

    /// <inheritdoc />
    public ScheduleRunM(IAppDictionariesService modelDictionariesProvider, TimetableRun scheduleRun)
    {
        _modelDictionariesProvider = modelDictionariesProvider;
        _scheduleRun = scheduleRun;
        // Stats must exist before SetStat runs, because SetStat clears it and adds to it.
        Stats = new ObservableCollection<ScheduleStatM>();
        _scheduleTasks = new ObservableCollection<ScheduleTaskM>();
        SetStat(scheduleRun.Runs);
        // CalcRunDateTimes is an iterator, so RunDateTimes is lazy: Runs is parsed again on each
        // enumeration and reflects the collection as it is then.
        RunDateTimes = CalcRunDateTimes();
        ScheduleTitle = Schedule.Title;
    }

    #endregion

    #region prop

    public bool? On
    {
        get => _scheduleRun.Schedule.On;
    }

    public int Id
    {
        get => _scheduleRun.Schedule.Id;
    }

    public Timetable Schedule => _scheduleRun.Schedule;

    private string _scheduleTitle;

    public string ScheduleTitle
    {
        get => _scheduleTitle;
        set => this.OnPropertyChanged(ref _scheduleTitle, value, () => ScheduleTitle);
    }

    #endregion

    #region public

    public IEnumerable<DateTime> RunDateTimes { get; private set; }

    private IEnumerable<DateTime> CalcRunDateTimes()
    {
        foreach (Run scheduleRunRun in _scheduleRun.Runs)
        {
            // A run whose Date doesn't parse is skipped. When Date parses but Time doesn't, the
            // bare date is returned.
            if (DateTime.TryParse(scheduleRunRun.Date, out var date))
            {
                if (TimeSpan.TryParse(scheduleRunRun.Time, out TimeSpan runTime))
                    yield return date.Add(runTime);
                else
                    yield return date;
            }
        }
    }

    #endregion

    #region Stats

    public ObservableCollection<ScheduleStatM> Stats { get; }

    private void SetStat(IEnumerable<Run> runs)
    {
        Stats.Clear();

        foreach (ScheduleStatus scheduleStatus in (ScheduleStatus[])Enum.GetValues(typeof(ScheduleStatus)))
        {
            var val = 0;
            // Counts are summed over every run. Example: two runs with New 1 and 2 and Missed 1
            // and 0 give New 4.
            foreach (Run run in runs)
            {
                // Every ScheduleStatus name is read as an int property of the run stats.
                val += GetPropertyValue<int>(run.Stats, scheduleStatus.ToString());

                switch (scheduleStatus)
                {
                    case ScheduleStatus.New:
                        val += run.Stats.Missed;
                        break;

                    case ScheduleStatus.Started:
                        val += run.Stats.WorkingNotExpired;
                        break;

                    case ScheduleStatus.Checked:
                        val += run.Stats.DoneExpired;
                        break;
                }
            }


            // Statuses whose total is zero are omitted.
            if (val > 0)
            {
                Stats.Add(new ScheduleStatM(scheduleStatus, val));
            }
        }


        this.OnPropertyChanged(() => Stats);
    }

    #endregion


    #region Task

    private ObservableCollection<ScheduleTaskM> _scheduleTasks;

    public ObservableCollection<ScheduleTaskM> ScheduleTasks => _scheduleTasks;

    public void FillTasks(IEnumerable<TimetableTaskInfo> scheduleTasks)
    {
        _scheduleTasks.Clear();
        // With null input the list stays cleared and no notification is raised.
        var maps = scheduleTasks?.Select(w => new ScheduleTaskM(_modelDictionariesProvider, w));

        if (maps == null) return;

        foreach (ScheduleTaskM scheduleTaskM in maps)
        {
            // Images are loaded before the item is added, so each task appears with its bitmaps
            // already set.
            scheduleTaskM.LoadData();
            _scheduleTasks.Add(scheduleTaskM);
        }


        this.RaisePropertyChanged(nameof(ScheduleTasks));
    }


    private ScheduleTaskM? _selectedScheduleTask;

    public ScheduleTaskM? SelectedScheduleTask
    {
        get => _selectedScheduleTask;
        set => this.OnPropertyChanged(ref _selectedScheduleTask, value, () => SelectedScheduleTask);
    }

    #endregion

    #region private

    /// <summary>
    /// Reads a property by name; a status the stats have no count for (a filter status) counts 0.
    /// </summary>
    private T GetPropertyValue<T>(object obj, string propName)
    {
        return obj.GetType().GetProperty(propName)?.GetValue(obj, null) is T value ? value : default;
    }

    #endregion
}
