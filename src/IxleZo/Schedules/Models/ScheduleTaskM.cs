/*
 * Display model for one task that a timetable run produced or tried to produce. At construction it
 * works out the run time and then a status. LoadData later looks up priority and work type images
 * from the dictionaries service by the ids on Task. When no task was created, Task falls back to
 * the Template, and IsTask tells the two apart.
 */
using System;
using System.Linq;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Services.AppDictionariesService;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class ScheduleTaskM : ViewModelBase
{
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly TimetableTaskInfo _scheduleTasks;

    public ScheduleTaskM(IAppDictionariesService modelDictionariesProvider, TimetableTaskInfo scheduleTasks)
    {
        _modelDictionariesProvider = modelDictionariesProvider;
        _scheduleTasks = scheduleTasks;
        // RunDate is computed first because CalcScheduleStatus reads it.
        RunDate = CalcRunDateTime();
        RunStatus = CalcScheduleStatus();
    }

    public bool IsTask => _scheduleTasks.Task != null;
    public int TemplateTaskId => _scheduleTasks.Template.Id;
    public TimetableTask Task => _scheduleTasks.Task ?? _scheduleTasks.Template;
    public string FailText => _scheduleTasks.Fail;
    public Bitmap? PriorityImage { get; private set; }
    public Bitmap? WorkTypeImage { get; private set; }

    public ScheduleStatus RunStatus { get; private set; }
    public DateTime RunDate { get; private set; }

    public void LoadData()
    {
        var priorityImage = _modelDictionariesProvider.GetPriorities()
            .FirstOrDefault(w => w.Id == Task.Priority.Id)
            ?.PriorityImage;

        // When the dictionary has no matching entry or its image is null, the bitmap stays null.
        PriorityImage = priorityImage != null
            ? new Bitmap(IoHelpers.ResetPosition(priorityImage))
            : null;

        var workTypeImage = _modelDictionariesProvider.GetWorkTypes()
            .FirstOrDefault(w => w.Id == Task.WorkType.Id)
            ?.WorkTypeImage;
        WorkTypeImage = workTypeImage != null
            ? new Bitmap(IoHelpers.ResetPosition(workTypeImage))
            : null;

        this.RaisePropertyChanged(nameof(PriorityImage));
        this.RaisePropertyChanged(nameof(WorkTypeImage));
    }

    private ScheduleStatus CalcScheduleStatus()
    {
        // A Fail text gives New. No task and no Fail gives Pending if the run time is later than
        // 15 minutes ago, otherwise New. A task at Stage 2 gives Checked, and any other task gives
        // Started. Example: no task and a run 10 minutes ago is Pending; 20 minutes ago it is New.
        if (!string.IsNullOrWhiteSpace(_scheduleTasks.Fail) || _scheduleTasks.Task == null)
        {
            if (string.IsNullOrWhiteSpace(_scheduleTasks.Fail))
            {
                if (RunDate > DateTime.Now.AddMinutes(-15))
                {
                    return ScheduleStatus.Pending;
                }
            }

            return ScheduleStatus.New;
        }

        if (_scheduleTasks.Task != null)
        {
            if (_scheduleTasks.Task.Stage == 2)
            {
                return ScheduleStatus.Checked;
            }

            return ScheduleStatus.Started;
        }

        return ScheduleStatus.Checked;
    }

    private DateTime CalcRunDateTime()
    {
        var run = _scheduleTasks.Run;
        if (DateTime.TryParse(run.Date, out var dateTime))
        {
            if (TimeSpan.TryParse(run.Time, out TimeSpan runTime))
                return dateTime.Add(runTime);
            return dateTime;
        }

        // When the date can't be parsed the current time is used, so a run with no task and no
        // Fail then reads as Pending.
        return DateTime.Now;
    }
}
