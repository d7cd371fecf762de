// Stand-in for CerebellumRestLib (task server client): the entities the task server returns,
// with the members that the IxleZo client reads and writes. They are also what the local store keeps.
using System;
using System.Collections.Generic;
using CerebellumRestLib.Models.Enums;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.Models.JSON.Entities
{
    public class Cluster
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class OrganizationEdit
    {
        public string Name { get; set; }
        public bool IsPublic { get; set; }
    }

    public class Organization : OrganizationEdit
    {
        public int Id { get; set; }
        public int? ClusterId { get; set; }
        public int? WorkgroupId { get; set; }
        public int? ParentId { get; set; }
    }

    public class UserBase
    {
        public int Id { get; set; }
        public int? DepartmentId { get; set; }
        public string Login { get; set; }
        public string Fio { get; set; }
    }

    public class UserType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class UserRoleInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Tag
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
    }

    public class DepUser : UserBase
    {
        public int RoleId { get; set; }
        public bool Tracking { get; set; }
        public List<int> OrganizationIds { get; set; } = new();
        public List<int> WorkgroupIds { get; set; } = new();
        public List<Tag> Tags { get; set; } = new();
        public UserType UserType { get; set; }
        public UserInfo UserInfo { get; set; }
        public long? AvatarUpdateDate { get; set; }
    }

    /// <summary>Contact details of a user.</summary>
    public class UserInfo
    {
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class CurrentUserInfo
    {
        public int Id { get; set; }
        public string Fio { get; set; }
        public string Login { get; set; }
        public int RoleId { get; set; }
        public int? DepartmentId { get; set; }
        public int? DefaultAssignedOrganizationId { get; set; }
        public List<Cluster> AvailableClusters { get; set; } = new();
        public List<Tag> Tags { get; set; } = new();
        public UserType UserType { get; set; }
        public List<int> WorkgroupIds { get; set; } = new();
    }

    public class Status
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsClosed { get; set; }
        public string Color { get; set; }
    }

    public class Priority
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrderImportant { get; set; }
        public string Icon { get; set; }
    }

    public class WorkTypeEdit
    {
        public string Name { get; set; }
        public bool DefaultType { get; set; }
        public bool Default { get; set; }
        public List<int> Departments { get; set; } = new();
        public List<int> IncludedOrganizations { get; set; } = new();
        public List<int> ExcludedOrganizations { get; set; } = new();
        public List<int> RoleIds { get; set; } = new();
    }

    public class WorkType : WorkTypeEdit
    {
        public int Id { get; set; }
        public int? OrderKey { get; set; }
        public int? GroupId { get; set; }
        public string Icon { get; set; }
    }

    public class WorkTypeGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<WorkType> Types { get; set; } = new();
    }

    public class StickerInfo
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<int> WorkTypeIds { get; set; } = new();
    }

    public class Sticker
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class Binding
    {
        public BindingType Type { get; set; }
        public bool On { get; set; }
        public List<BindingRule> Rules { get; set; } = new();
    }

    /// <summary>Who sees a field bound to a work type: everybody or nobody by default, inverted for the listed roles.</summary>
    public class BindingRule
    {
        public bool VisibleByDefault { get; set; }
        public List<int> VisibleInvertedForRoles { get; set; } = new();
    }

    public class BindingType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class CustomFieldAdd
    {
        public string Format { get; set; }
    }

    public class CustomFieldEdit : CustomFieldAdd
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string DefaultValue { get; set; }
        public bool? IsForAll { get; set; }
        public bool IsRequired { get; set; }
        public bool Visible { get; set; } = true;
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public string Regexp { get; set; }
    }

    public class CustomField : CustomFieldEdit
    {
        public int Id { get; set; }
        public string Translit { get; set; }
        public new bool IsForAll { get => base.IsForAll ?? false; set => base.IsForAll = value; }
        public int Order { get; set; }
        public string PossibleValues { get; set; }
        public int[] NewsTypeIds { get; set; } = Array.Empty<int>();
        public int? TableId { get; set; }
        public bool? Multiselect { get; set; }
        public bool? AllowAddNum { get; set; }
        public int MinCount { get; set; }
        public int MaxCount { get; set; }
        public int? MinSize { get; set; }
        public int? MaxSize { get; set; }
        public List<string> FileTypes { get; set; } = new();
        public List<string> FileSemantics { get; set; } = new();
        public List<int> StickerIds { get; set; } = new();
        public bool AutoApplySticker { get; set; }
        public List<Binding> Bindings { get; set; } = new();
        public List<CustomField> Subfields { get; set; } = new();
    }

    /// <summary>Value of one custom field of a stored task, as the task list returns it.</summary>
    public class FieldData
    {
        public int FieldId { get; set; }
        public object Value { get; set; }
    }

    public class FileEntry
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public FileType FileType { get; set; }
        public int Num { get; set; }
        public long? Size { get; set; }
        public long CreateDate { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public Sticker Sticker { get; set; }
        public string Attachment { get; set; }
        public string Author { get; set; }
        public string Origin { get; set; }
    }

    public class Attachment
    {
        public int Id { get; set; }
        public FileType FileType { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
    }

    public class AssignedSticker
    {
        public int FileId { get; init; }
        public int StickerId { get; init; }
    }

    public class Beacon
    {
        public string UUID { get; set; }
        public int Major { get; set; }
        public int Minor { get; set; }
        public double? Rssi { get; set; }
        public double Distance { get; set; }
    }

    public class TaskUnitPoint
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    /// <summary>A task on the map; AssignedStatus is the task's status id.</summary>
    public class TaskPoint
    {
        public int Id { get; init; }
        public string Title { get; init; }
        public double? Lat { get; init; }
        public double? Lon { get; init; }
        public int AssignedStatus { get; init; }
    }

    public class ParentTask
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public long Nomer { get; set; }
        public string AssignedOrganizationName { get; set; }
        public int? AssignedTo { get; set; }
        public int? AssignedToUser { get; set; }
        public string AssignedUserFio { get; set; }
        public TaskConfirmedType ConfirmedType { get; set; }
        public string OrganizationLogo { get; set; }
        public long TaskDate { get; set; }
        public int StatusId { get; set; }
        public int OrganizationId { get; set; }
        public string OrganizationTitle { get; set; }
        public int PriorityId { get; set; }
        public string PriorityName { get; set; }
        public string StatusName { get; set; }
        public int WorkTypeId { get; set; }
        public string WorkTypeName { get; set; }
    }

    /// <summary>A task in the form the task list and the task card read it.</summary>
    public class TaskUnit
    {
        public int Id { get; set; }
        public long Nomer { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public long TaskDate { get; set; }
        public long UpdateDate { get; set; }
        public long? Deadline { get; set; }
        public long? AssignedChangeDate { get; set; }
        public int UserId { get; set; }
        public string UserFio { get; set; }
        public int OrganizationId { get; set; }
        public string OrganizationTitle { get; set; }
        public int? AssignedTo { get; set; }
        public string AssignedOrganizationName { get; set; }
        public int? AssignedToUser { get; set; }
        public string AssignedUserFio { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public int PriorityId { get; set; }
        public string PriorityName { get; set; }
        public int WorkTypeId { get; set; }
        public string WorkTypeName { get; set; }
        public TaskConfirmedType ConfirmedType { get; set; }
        public int? ContractId { get; set; }
        public string ContractTitle { get; set; }
        public bool IsTemplate { get; set; }
        public bool? IsFavorite { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public int? NumMainPhoto { get; set; }
        public long? ServiceObjectId { get; set; }
        public long? ServiceObjectLayerId { get; set; }
        public string ServiceObjectTitle { get; set; }
        public string ServiceObjectLayerTitle { get; set; }
        public double? SampleMatching { get; set; }
        public string SystemData { get; set; }
        public int? UnreadMessageCount { get; set; }
        public ParentTask Parent { get; set; }
        public IEnumerable<FileEntry> Attachments { get; set; } = new List<FileEntry>();
        public Dictionary<string, FieldData> CustomFieldDictionary { get; set; } = new();
    }

    public class TaskCreate
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public int? WorkTypeId { get; set; }
        public int? PriorityId { get; set; }
        public int? StatusId { get; set; }
        public int? AssignedUserId { get; set; }
        public int? AssignedOrganizationId { get; set; }
        public int? OrganizationId { get; set; }
        public int? ContractId { get; set; }
        public int? ParentId { get; set; }
        public long? TaskDate { get; set; }
        public long? Deadline { get; set; }
        public long? ServiceObjectId { get; set; }
        public long? ServiceObjectLayerId { get; set; }
        public double[] Point { get; set; }
        public Dictionary<string, V2.CustomFieldValue> Fields { get; set; } = new();
    }

    public class Comment
    {
        public int Id { get; set; }
        public int NewsId { get; set; }
        public int ChatId { get; set; }
        public int ChatMessageNumber { get; set; }
        public string CommentText { get; set; }
        public string UpdateText { get; set; }
        public DateTime Date { get; set; }
        public string Fio { get; set; }
        public int UserId { get; set; }
        public int Type { get; set; }
        public Comment ParentComment { get; set; }
        public CommentDiff Diff { get; set; }
    }

    public class CommentDiff
    {
        public FileEntry[] FilesAdded { get; set; } = Array.Empty<FileEntry>();
        public FileEntry[] FilesDeleted { get; set; } = Array.Empty<FileEntry>();
        public Status OldStatus { get; set; }
        public Status NewStatus { get; set; }
        public Status OldAssignedStatus { get; set; }
        public Status NewAssignedStatus { get; set; }
    }

    public class ScheduleTime
    {
        public int? Id { get; set; }
        public bool On { get; set; }
        public long Time { get; set; }
    }

    public class Template
    {
        public int Id { get; init; }
    }

    public class UserEdit
    {
        public string Fio { get; init; }
        public string Email { get; init; }
        public string Phone { get; init; }
        public string Password { get; init; }
        public string AvatarFileName { get; init; }
        public UserTagsEdit? UserTags { get; init; }
        public UserType? UserType { get; init; }
    }

    public class UserTagsEdit
    {
        public List<Tag> Add { get; init; } = new();
        public List<Tag> Remove { get; init; } = new();
    }

    public class VersionInfo
    {
        public Version NewVersion { get; set; }
    }
}

namespace CerebellumRestLib.Models.JSON.Entities.Сontracts
{
    public class Contract
    {
        public int Id { get; init; }
        public string Title { get; init; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public bool Deleted { get; set; }
        public bool GrantTaskCreation { get; set; }
        public List<Group> Groups { get; set; } = new();
        public Organization AssignedOrganization { get; set; }
    }

    /// <summary>Work types and layer objects a contract allows (none given: any).</summary>
    public class Group
    {
        public List<WorkType> Types { get; set; } = new();
        public List<GroupObject> Objects { get; set; } = new();
    }

    /// <summary>One layer object of a contract group.</summary>
    public class GroupObject
    {
        public int LayerId { get; set; }
        public int ObjectId { get; set; }
    }

    public class Сontracts
    {
        public List<Contract> Items { get; set; } = new();
        public int Count { get; set; }
    }
}
