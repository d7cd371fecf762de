/*
 * Filter of the staff track: one user of the tracked staff and a period. Any change raises
 * FilterChanged; TrackService reloads the track only while IsValid (a user is chosen and the period
 * starts before it ends and not in the future). With RememberPeriod on, the chosen period is kept for
 * the next map opened in this session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;

namespace IxleZo.Controls.UserTrack.ViewModels;

internal class TrackFilterVM : ViewModelBase
{
    private static bool _rememberPeriod;
    private static DateTimeOffset? _rememberStart;
    private static DateTimeOffset? _rememberEnd;
    private readonly ILocalizationService _ls;
    private readonly ITimeService _timeService;
    private PerformerM _selectedUser;
    private DateTimeOffset _startDateTimeOffset;
    private DateTimeOffset _endDateTimeOffset;

    public TrackFilterVM(ILocalizationService ls, ITimeService timeService)
    {
        _ls = ls;
        _timeService = timeService;
    }

    public event EventHandler FilterChanged;

    public ObservableCollection<PerformerM> Users { get; } = new();

    public PerformerM SelectedUser
    {
        get => _selectedUser;
        set
        {
            OnPropertyChanged(ref _selectedUser, value, () => SelectedUser);
            OnFilterChanged();
        }
    }

    public DateTimeOffset StartDateTimeOffset
    {
        get => _startDateTimeOffset;
        set
        {
            OnPropertyChanged(ref _startDateTimeOffset, value, () => StartDateTimeOffset);
            OnFilterChanged();
        }
    }

    public DateTimeOffset EndDateTimeOffset
    {
        get => _endDateTimeOffset;
        set
        {
            OnPropertyChanged(ref _endDateTimeOffset, value, () => EndDateTimeOffset);
            OnFilterChanged();
        }
    }

    public bool RememberPeriod
    {
        get => _rememberPeriod;
        set
        {
            OnPropertyChanged(ref _rememberPeriod, value, () => RememberPeriod);
            OnFilterChanged();
        }
    }

    public DateTimeOffset? RememberStartDateTimeOffset => _rememberStart;
    public DateTimeOffset? RememberEndDateTimeOffset => _rememberEnd;

    public bool IsValid => SelectedUser != null && StartDateTimeOffset < EndDateTimeOffset &&
                           StartDateTimeOffset <= new DateTimeOffset(_timeService.Now);

    public void SetUsers(IEnumerable<PerformerM> users, int? defaultUserId)
    {
        Users.Clear();
        foreach (var user in users)
        {
            Users.Add(user);
        }
        SelectedUser = Users.FirstOrDefault(w => w.Id == defaultUserId);
    }

    public void SetDates(DateTimeOffset start, DateTimeOffset end)
    {
        _startDateTimeOffset = start;
        OnPropertyChanged(() => StartDateTimeOffset);
        EndDateTimeOffset = end;
    }

    private void OnFilterChanged()
    {
        if (RememberPeriod)
        {
            _rememberStart = StartDateTimeOffset;
            _rememberEnd = EndDateTimeOffset;
        }
        OnPropertyChanged(() => IsValid);
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }
}
