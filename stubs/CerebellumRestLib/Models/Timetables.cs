// Stand-in for CerebellumRestLib (task server client): timetables (schedules) sent and returned.
using System;
using System.Collections.Generic;
using CerebellumRestLib.Models.Enums;

namespace CerebellumRestLib.Models.JSON.Entities.Timetables
{
    public class CreatePattern
    {
        public bool On { get; set; }
        public List<string> Value { get; set; } = new();
    }

    public class CreateTime
    {
        public bool On { get; set; }
        public string Time { get; set; }
    }

    public class Weekday
    {
        public bool On { get; init; }
        public List<CreateTime> Times { get; init; } = new();
        public List<CreatePattern> WeeklyPatterns { get; init; } = new();
        public List<CreatePattern> MonthlyPatterns { get; init; } = new();
        public List<CreatePattern> YearlyPatterns { get; init; } = new();
        public List<CreatePattern> RandomPatterns { get; init; } = new();
    }

    public class Holiday
    {
        public bool On { get; init; }
        public List<CreatePattern> WeeklyPatterns { get; init; } = new();
        public List<CreatePattern> MonthlyPatterns { get; init; } = new();
        public List<CreatePattern> YearlyPatterns { get; init; } = new();
        public List<CreatePattern> RandomPatterns { get; init; } = new();
    }

    public class ScheduleContract
    {
        public int? Id { get; init; }
    }

    public class ScheduleOrganization
    {
        public int Id { get; init; }
        public string Name { get; init; }
    }

    public class TimetablesCreate
    {
        public string Title { get; init; }
        public bool On { get; init; }
        public long? StartDateTime { get; init; }
        public long? FinishDateTime { get; init; }
        public int? Worktime { get; init; }
        public ScheduleContract Contract { get; init; }
        public ScheduleOrganization Organization { get; init; }
        public List<Weekday> Weekdays { get; init; } = new();
        public List<Holiday> Holidays { get; init; } = new();
        public List<Template> Templates { get; set; } = new();
    }

    public class TemplateId
    {
        public int Id { get; init; }
    }

    public class TemplateEdit
    {
        public IEnumerable<TemplateId> Add { get; set; } = new List<TemplateId>();
        public IEnumerable<TemplateId> Remove { get; set; } = new List<TemplateId>();
    }

    public class TimetablesEdit
    {
        public int Id { get; init; }
        public int? ScheduleId { get; init; }
        public string Title { get; init; }
        public bool? On { get; init; }
        public bool? Archive { get; init; }
        public long? StartDateTime { get; init; }
        public long? FinishDateTime { get; init; }
        public int? Worktime { get; init; }
        public ScheduleContract Contract { get; init; }
        public ScheduleOrganization Organization { get; init; }
        public List<Results.Timetables.Day> Weekdays { get; init; }
        public List<Results.Timetables.Day> Holidays { get; init; }
        public TemplateEdit Templates { get; set; }
    }
}

namespace CerebellumRestLib.Models.JSON.Results.Timetables
{
    using CerebellumRestLib.Models.JSON.Entities.Timetables;

    public enum ETimetableStats
    {
        Ok = 0,
        Error = 1,
    }

    public class TimetablePattern : CreatePattern
    {
        public int? Id { get; set; }
    }

    public class Time : CreateTime
    {
        public int? Id { get; set; }
    }

    public class Day
    {
        public int? Id { get; set; }
        public bool On { get; set; }
        public List<Time> Times { get; set; } = new();
        public List<TimetablePattern> WeeklyPatterns { get; set; } = new();
        public List<TimetablePattern> MonthlyPatterns { get; set; } = new();
        public List<TimetablePattern> YearlyPatterns { get; set; } = new();
        public List<TimetablePattern> RandomPatterns { get; set; } = new();
    }

    public class TimetableUser
    {
        public int Id { get; set; }
        public string Fio { get; set; }
    }

    public class IdTitle
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class IdName
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Timetable
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public bool On { get; set; }
        public bool Archive { get; set; }
        public long? StartDateTime { get; set; }
        public long? FinishDateTime { get; set; }
        public int? Worktime { get; set; }
        public long TotalTemplateCount => TemplateIds?.Count ?? 0;
        public TimetableUser User { get; set; }
        public IdName Organization { get; set; }
        public IdTitle Contract { get; set; }
        public List<Day> Weekdays { get; set; } = new();
        public List<Day> Holidays { get; set; } = new();
        public List<int> TemplateIds { get; set; } = new();
    }

    /// <summary>Counts of the runs of one day by state.</summary>
    public class TimetableStat
    {
        public string Date { get; set; }
        public int Off { get; set; }
        public int Fail { get; set; }
        public int New { get; set; }
        public int Started { get; set; }
        public int Checked { get; set; }
        public int Planned { get; set; }
        public int WorkingExpired { get; set; }
        public int WorkingNotExpired { get; set; }
        public int DoneExpired { get; set; }
        public int DoneNotExpired { get; set; }
        public int Missed { get; set; }
    }

    public class TimetableStatResult
    {
        public List<TimetableStat> Stats { get; set; } = new();
    }

    public class Run
    {
        public string Date { get; set; }
        public string Time { get; set; }
        public TimetableStat Stats { get; set; } = new();
    }

    public class TimetableRun
    {
        public Timetable Schedule { get; set; }
        public List<Run> Runs { get; set; } = new();
    }

    public class TimetablePreview
    {
        public List<Run> Runs { get; set; } = new();

        /// <summary>Holiday days of the month, "dd.MM.yyyy".</summary>
        public List<string> Holidays { get; set; } = new();
    }

    public class IdRef
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class TimetableTask
    {
        public int Id { get; set; }
        public long Nomer { get; set; }
        public string Title { get; set; }
        public int Stage { get; set; }
        public IdRef Priority { get; set; }
        public IdRef WorkType { get; set; }
        public IdRef Organization { get; set; }
        public IdRef AssignedOrganization { get; set; }
        public TimetableUser AssignedUser { get; set; }
    }

    public class TimetableTemplate : TimetableTask
    {
    }

    public class TimetableTaskInfo
    {
        public Run Run { get; set; }
        public TimetableTask Task { get; set; }
        public TimetableTask Template { get; set; }
        public string Fail { get; set; }
    }

    public class TimetableTemplateResult
    {
        public List<TimetableTemplate> Templates { get; set; } = new();
    }
}

namespace CerebellumRestLib.Models.RequestParams
{
    public enum ScheduleStatusFilter
    {
        Plan_To_Do = 0,
        Work_Not_Created = 1,
        Not_Completed = 2,
        Part_Completed = 3,
        Work_Completed = 4,
        Completed_Without_Payment = 5,
        Move_Next_Period = 6,
        Не_Создан = 7,
    }

    public class TimetablesListRequest
    {
        public int Page { get; set; } = 1;
        public int Limit { get; set; } = 100;
        public string ScheduleSearch { get; init; }
        public string TaskTitle { get; init; }
        public int[] OrganizationId { get; init; }
        public int[] AssignedOrganizationId { get; init; }
        public int[] AssignedUserId { get; init; }
        public int[] PriorityId { get; init; }
        public int[] WorkTypeId { get; init; }
        public int[] ContractIds { get; init; }
    }

    public class TimetablesStatsRequest
    {
        public string ScheduleTitle { get; init; }
        public string TaskTitle { get; init; }
        public int[] OrganizationId { get; init; }
        public int[] AssignedOrganizationId { get; init; }
        public int[] AssignedUserId { get; init; }
        public int[] PriorityId { get; init; }
        public int[] WorkTypeId { get; init; }
        public int[] ContractIds { get; init; }
        public ScheduleStatusFilter[] Status { get; init; }
    }

    public class TimetableRunRequest : TimetablesStatsRequest
    {
        public int Page { get; set; } = 1;
        public int Limit { get; set; } = 25;
    }

    public class TimetableTaskRequest : TimetablesStatsRequest
    {
        public int Page { get; set; } = 1;
        public int Limit { get; set; } = 100;
    }

    public class TimetableTemplatesRequest
    {
        public int Page { get; set; } = 1;
        public int Limit { get; set; } = 100;
        public string TaskTitle { get; init; }
        public int[] AssignedOrganizationId { get; init; }
        public int[] AssignedUserId { get; init; }
        public int[] WorkTypeId { get; init; }
    }
}
