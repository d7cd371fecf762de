/*
 * Edits one scheduled time. The stored time is shown as local NormalTime, Time converts it back to
 * a Unix value, and toggling On raises an app event.
 */
using System.Runtime.CompilerServices;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppEvents;
using ReactiveUI;
using System;

namespace IxleZo.Schedules.Models;

class ScheduleTimeM : ViewModelBase
{
    private readonly ScheduleTime _scheduleTime;
    private readonly IAppEvents _appEvents;
    private bool _on;
    private DateTime _normalTime;

    public ScheduleTimeM(ScheduleTime scheduleTime, IAppEvents appEvents)
    {
        _scheduleTime = scheduleTime;
        // Set through the field so that building the model raises no event.
        _on = _scheduleTime.On;
        NormalTime = _scheduleTime.Time.ToLocalTime();
        _appEvents = appEvents;
    }

    public int? Id => _scheduleTime.Id;

    public long Time => NormalTime.GetUnixTime();

    public bool On
    {
        get => _on;
        set
        {
            // The event fires on every assignment, even when the value is unchanged.
            this.RaiseAndSetIfChanged(ref _on, value);
            _appEvents.CreateEvent(nameof(ScheduleTimeM) + "_On");
        }
    }

    public DateTime NormalTime { get => _normalTime; set => this.RaiseAndSetIfChanged(ref _normalTime, value); }
}
