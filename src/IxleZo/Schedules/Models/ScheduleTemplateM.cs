/*
 * Wraps a timetable template, optionally paired with a task, as a checkable list row. Each display
 * property reads the task's value first and falls back to the template's, so SetModel has to
 * announce all of them whenever either source is swapped. SetModel also looks up the priority and
 * work-type images by id in the dictionaries service. CheckValidCreateOrg compares the
 * organisation of both sources with a given id and stores the result in IsValidCreateOrg for
 * binding.
 */
#nullable enable
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Models.TaskModels;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.AppEvents;
using ReactiveUI;
using System.Linq;
using IxleZo.Tools;


namespace IxleZo.Schedules.Models;

class ScheduleTemplateM : ViewModelBase
{
    private bool _isChecked;
    private readonly IAppDictionariesService _dictionaries;
    private readonly bool _isNew;
    private bool _isValidCreateOrg;
    private readonly IAppEvents _appEvents;
    private TaskM? _taskM;
    private TimetableTemplate _scheduleTemplate;

    /// <summary>
    /// The services are stored before SetModel runs because SetModel reads _dictionaries to look up
    /// the images.
    /// </summary>
    public ScheduleTemplateM(TimetableTemplate scheduleTemplate, TaskM? taskM, IAppDictionariesService dictionaries, IAppEvents appEvents, bool isNew = true)
    {
        _isNew = isNew;
        _dictionaries = dictionaries;
        _appEvents = appEvents;
        SetModel(scheduleTemplate, taskM);
    }

    public bool IsNew => _isNew;
    public TimetableTemplate ScheduleTemplate => _scheduleTemplate;
    public TaskM? Task => _taskM;
    /// <summary>
    /// Task values take priority over template values: a task with Id 12 on a template with Id 3
    /// gives 12.
    /// </summary>
    public int? Id => _taskM?.Id ?? _scheduleTemplate?.Id;
    public long? Nomer => _taskM?.TaskNomer ?? _scheduleTemplate.Nomer;
    public string? Title => _taskM?.Title ?? _scheduleTemplate?.Title;
    public string? Priority => _taskM?.PriorityName ?? _scheduleTemplate?.Priority.Name;
    public string? WorkType => _taskM?.WorkTypeName ?? _scheduleTemplate?.WorkType.Name;
    public string? AssignedOrganization => _taskM?.AssignedOrgName ?? _scheduleTemplate?.AssignedOrganization?.Name;
	public string? AssignedUser => _taskM?.AssignedUserFio ?? _scheduleTemplate?.AssignedUser?.Fio;
	public Bitmap? PriorityImage { get; private set; }
	public Bitmap? WorkTypeImage { get; private set; }

	public bool IsChecked
    {
        get => _isChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref _isChecked, value);
            // This event is raised on every assignment, including one that leaves the value
            // unchanged.
            _appEvents.CreateEvent("CheckedScheduleTemplate", 100);
        }
    }

    public bool IsValidCreateOrg { get => _isValidCreateOrg; set => this.RaiseAndSetIfChanged(ref _isValidCreateOrg, value); }

    public void SetModel(TimetableTemplate scheduleTemplate, TaskM? taskM)
    {
        _taskM = taskM;
        _scheduleTemplate = scheduleTemplate;

        // A task's priority id is used even when the template has its own; an id with no
        // dictionary entry leaves PriorityImage null.
        var priorityId = _taskM?.IdPriority ?? _scheduleTemplate.Priority.Id;
        var priorityImg = _dictionaries.GetPriorities().FirstOrDefault(w => w.Id == priorityId)?.PriorityImage;
        PriorityImage = priorityImg != null ? new Bitmap(IoHelpers.ResetPosition(priorityImg)) : null;

        var typeId = _taskM?.IdWorkType ?? _scheduleTemplate.WorkType.Id;
        var typeImg = _dictionaries.GetWorkTypes().FirstOrDefault(w => w.Id == typeId)?.WorkTypeImage;
        WorkTypeImage = typeImg != null ? new Bitmap(IoHelpers.ResetPosition(typeImg)) : null;

        // The display properties are computed rather than stored, so each one is announced here. A
        // property left out of this list would keep showing stale text after a swap.
        this.RaisePropertyChanged(nameof(ScheduleTemplate));
        this.RaisePropertyChanged(nameof(Task));
        this.RaisePropertyChanged(nameof(Id));
        this.RaisePropertyChanged(nameof(Nomer));
        this.RaisePropertyChanged(nameof(Title));
        this.RaisePropertyChanged(nameof(Priority));
        this.RaisePropertyChanged(nameof(WorkType));
        this.RaisePropertyChanged(nameof(AssignedOrganization));
        this.RaisePropertyChanged(nameof(AssignedUser));
        this.RaisePropertyChanged(nameof(PriorityImage));
        this.RaisePropertyChanged(nameof(WorkTypeImage));
    }

    public void CheckValidCreateOrg(int? createOrgId)
    {
        // With no organisation to compare against, the row counts as valid.
        if (createOrgId == null)
        {
            IsValidCreateOrg = true;
            return;
        }
        
        // Both checks must pass. For createOrgId 5, a template in organisation 5 paired with a
        // task in organisation 7 still gives false.
        if (_scheduleTemplate != null && _scheduleTemplate.Organization.Id != (int)createOrgId)
        {
            IsValidCreateOrg = false;
            return;
        }
        
        if (_taskM != null && _taskM.GetModel().OrganizationId != (int)createOrgId)
        {
            IsValidCreateOrg = false;
            return;
        }

        IsValidCreateOrg = true;
    }
}
