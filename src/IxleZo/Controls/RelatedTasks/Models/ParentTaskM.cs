/*
 * Holds the display data of one parent task for the related-tasks controls. Only Id, TaskNomer,
 * Brush and StatusId go through RaiseAndSetIfChanged and notify bound views when they change. The
 * remaining properties are plain auto-properties, so a view keeps the value it last read unless
 * something else raises a change for them.
 */
using System;
using Avalonia.Media;
using CerebellumRestLib.Models.Enums;
using IxleZo.ViewModels;
using ReactiveUI;
using Avalonia.Media.Imaging;

namespace IxleZo.Controls.RelatedTasks.Models;

class ParentTaskM : ViewModelBase
{
    private int _id;
    private SolidColorBrush _brush;
    private int? _statusId;
    private long _taskNomer;

    public int Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public long TaskNomer
    {
        get => _taskNomer;
        set => this.RaiseAndSetIfChanged(ref _taskNomer, value);
    }
    /// <summary>
    /// No change notification here or below except Brush and StatusId: fill these before the model
    /// is bound, or the view will not pick up new values.
    /// </summary>
    public string Title { get; set; }
    public DateTime? CreateDate { get; set; }
    public TaskConfirmedType? ConfirmedType { get; set; }
    public string AssignedUserFio { get; set; }
    public int? AssignedToUser { get; set; }
    public int? AssignedTo { get; set; }
    public string AssignedOrgName { get; set; }

    public SolidColorBrush Brush
    {
        get => _brush;
        set => this.RaiseAndSetIfChanged(ref _brush, value);
    }

    public int? StatusId
    {
        get => _statusId;
        set => this.RaiseAndSetIfChanged(ref _statusId, value);
    }
    public string StageName { get; set; }
    public int? WorkTypeId { get; set; }
    public string WorkTypeName { get; set; }
    public int? OrganizationId { get; set; }
    public string OrganizationTitle { get; set; }
    public int? PriorityId { get; set; }
    public string PriorityName { get; set; }
    public Bitmap PriorityImage { get; set; }
    public Bitmap WorkTypeImage { get; set; }
}
