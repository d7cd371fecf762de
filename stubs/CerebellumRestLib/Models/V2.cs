// Stand-in for CerebellumRestLib (task server client): version-2 task entities and requests.
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.Models.JSON.Entities.V2
{
    /// <summary>A value sent for one custom field of a task.</summary>
    public class CustomFieldValue
    {
        public CustomFieldValue()
        {
        }

        public CustomFieldValue(int fieldId, object value)
        {
            FieldId = fieldId;
            Value = value;
        }

        public int FieldId { get; set; }
        public object Value { get; set; }
    }

    public class CompositeCustomFieldValue
    {
        public string Guid { get; set; }
        public Dictionary<string, JToken> CustomFieldDictionary { get; set; }
    }

    public class FileCustomFieldValue
    {
        public int FileId { get; set; }
    }

    public class DataTemplateCustomFieldResult
    {
        public int? TableId { get; init; }
        public IEnumerable<DataTemplateCustomFieldValue> Values { get; init; } = new List<DataTemplateCustomFieldValue>();
    }

    public class DataTemplateCustomFieldValue
    {
        public int ObjectId { get; init; }
        public string Title { get; init; }
        public double? Num { get; init; }
    }

    /// <summary>Changes to a task; a property left null is not changed.</summary>
    public class TaskEdit
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public int? WorkTypeId { get; set; }
        public int? PriorityId { get; set; }
        public int? StatusId { get; set; }
        public int? AssignedUserId { get; set; }
        public int? AssignedOrganizationId { get; set; }
        public long? Deadline { get; set; }
        public int? ParentId { get; set; }
        public long? ServiceObjectId { get; set; }
        public long? ServiceObjectLayerId { get; set; }
        public double[] Point { get; set; }
        public bool? IsTemplate { get; set; }
        public int? PhotoMain { get; set; }
        public TaskConfirmedType? Stage { get; set; }
        public Dictionary<string, CustomFieldValue> Fields { get; set; }
    }

    /// <summary>A task as the version-2 task list returns it.</summary>
    public class TaskEntity : TaskUnit
    {
        [JsonIgnore]
        public int TaskId { get => Id; set => Id = value; }

        [JsonIgnore]
        public int? AssignedOrganizationId { get => AssignedTo; set => AssignedTo = value; }

        [JsonIgnore]
        public int? AssignedUserId { get => AssignedToUser; set => AssignedToUser = value; }

        public TaskUnit ConvertToTaskUnit() => this;
    }

    public class TaskListRequest
    {
        public TaskListRequest()
        {
        }

        public TaskListRequest(int page, int limit)
        {
            Page = page;
            Limit = limit;
        }

        public int Page { get; set; }
        public int Limit { get; set; } = 100;
        public int AfterId { get; set; }
        public string SortBy { get; set; }
        public string SortDirection { get; set; }
        public long? No { get; set; }
        public string Search { get; set; }
        public int[] StatusIds { get; set; }
        public int[] PriorityIds { get; set; }
        public int[] WorkTypeIds { get; set; }
        public int[] Stages { get; set; }
        public int[] OrganizationIds { get; set; }
        public int[] AssignedOrganizationIds { get; set; }
        public int[] AssignedUserIds { get; set; }
        public int[] CreatorUserIds { get; set; }
        public int[] ContractIds { get; set; }
        public int[] ParentId { get; set; }
        public int[] ScheduleIds { get; set; }
        public int[] ServiceObjectIds { get; set; }
        public int? ServiceObjectLayerId { get; set; }
        public bool? IsTemplate { get; set; }
        public long? DateFrom { get; set; }
        public long? DateTo { get; set; }
        public long? DeadlineFrom { get; set; }
        public long? DeadlineTo { get; set; }
        public Dictionary<string, string> CustomFields { get; set; }
    }

    public class Distribution
    {
        public Dictionary<int, int> Statuses { get; set; } = new();
        public Dictionary<int, int> Priorities { get; set; } = new();
        public Dictionary<int, int> WorkTypes { get; set; } = new();
        public Dictionary<int, int> Stadiums { get; set; } = new();
    }
}
