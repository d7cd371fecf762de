// Stand-in for CerebellumRestLib's timetable (schedule) service: timetables are kept in the local
// store; their runs, previews and statistics are computed from their patterns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CerebellumRestLib.Helpers;
using WebException = CerebellumRestLib.Helpers.WebException;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;

namespace CerebellumRestLib.Queries.Services
{
    public class TimetableServices : ITimetableServices
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public TimetableServices(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        private static LocalStore Store => LocalStore.Instance;

        public Task<CountableList<Timetable>> GetTimeTables(TimetablesListRequest request)
        {
            var all = Store.List<StoredTimetable>(StoreSections.Timetables).Select(t => t.Timetable)
                .Where(t => !t.Archive)
                .Where(t => string.IsNullOrWhiteSpace(request.ScheduleSearch) || (t.Title ?? "").Contains(request.ScheduleSearch, StringComparison.CurrentCultureIgnoreCase))
                .Where(t => request.OrganizationId == null || request.OrganizationId.Length == 0 || t.Organization != null && request.OrganizationId.Contains(t.Organization.Id))
                .Where(t => Empty(request.ContractIds) || t.Contract != null && request.ContractIds.Contains(t.Contract.Id))
                .Where(t => TemplatesMatch(t, request.TaskTitle, request.WorkTypeId, request.PriorityId, request.AssignedOrganizationId, request.AssignedUserId))
                .OrderBy(t => t.Id)
                .ToList();
            var limit = request.Limit > 0 ? request.Limit : 100;
            var page = all.Skip((Math.Max(request.Page, 1) - 1) * limit).Take(limit).ToList();
            return Task.FromResult(new CountableList<Timetable>(page, all.Count));
        }

        public Task<Timetable> GetTimeTable(int id) => Task.FromResult(Find(id).Timetable);

        public Task<Timetable> AddNewTimeTable(TimetablesCreate create)
        {
            var user = _currentUserProvider.GetCurrentUser();
            var timetable = new Timetable
            {
                Id = Store.NextId("timetable"),
                Title = create.Title,
                On = create.On,
                StartDateTime = create.StartDateTime,
                FinishDateTime = create.FinishDateTime,
                Worktime = create.Worktime,
                User = new TimetableUser { Id = user?.Id ?? 0, Fio = user?.FullName },
                Organization = ToOrganization(create.Organization),
                Contract = ToContract(create.Contract),
                Weekdays = create.Weekdays.Select(w => ToDay(w.On, w.Times, w.WeeklyPatterns, w.MonthlyPatterns, w.YearlyPatterns, w.RandomPatterns)).ToList(),
                Holidays = create.Holidays.Select(h => ToDay(h.On, null, h.WeeklyPatterns, h.MonthlyPatterns, h.YearlyPatterns, h.RandomPatterns)).ToList(),
                TemplateIds = (create.Templates ?? new List<Template>()).Select(t => t.Id).ToList(),
            };
            Store.Update<List<StoredTimetable>, StoredTimetable>(StoreSections.Timetables, list =>
            {
                var stored = new StoredTimetable { Timetable = timetable };
                list.Add(stored);
                return stored;
            });
            MarkTemplates(timetable.TemplateIds, true);
            return Task.FromResult(timetable);
        }

        public Task<Timetable> EditTimeTable(int id, TimetablesEdit edit)
        {
            var removed = new List<int>();
            var stored = Store.Update<List<StoredTimetable>, StoredTimetable>(StoreSections.Timetables, list =>
            {
                var s = list.FirstOrDefault(x => x.Timetable.Id == id) ?? throw new WebException(HttpStatusCode.NotFound, "Расписание не найдено");
                var t = s.Timetable;
                if (edit.Title != null) t.Title = edit.Title;
                if (edit.On.HasValue) t.On = edit.On.Value;
                if (edit.Archive.HasValue) t.Archive = edit.Archive.Value;
                if (edit.StartDateTime.HasValue) t.StartDateTime = edit.StartDateTime;
                if (edit.FinishDateTime.HasValue) t.FinishDateTime = edit.FinishDateTime;
                if (edit.Worktime.HasValue) t.Worktime = edit.Worktime;
                if (edit.Organization != null) t.Organization = ToOrganization(edit.Organization);
                if (edit.Contract != null) t.Contract = ToContract(edit.Contract);
                if (edit.Weekdays != null) t.Weekdays = edit.Weekdays.Select(WithIds).ToList();
                if (edit.Holidays != null) t.Holidays = edit.Holidays.Select(WithIds).ToList();
                if (edit.Templates != null)
                {
                    removed = edit.Templates.Remove.Select(x => x.Id).ToList();
                    t.TemplateIds.RemoveAll(removed.Contains);
                    // A removed task that a run created no longer belongs to that run.
                    foreach (var run in s.Runs.Where(r => r.TaskId is { } taskId && removed.Contains(taskId)))
                        run.TaskId = null;
                    t.TemplateIds.AddRange(edit.Templates.Add.Select(x => x.Id).Where(x => !t.TemplateIds.Contains(x)));
                }

                return s;
            });
            MarkTemplates(stored.Timetable.TemplateIds, true);
            MarkTemplates(removed, false);
            return Task.FromResult(stored.Timetable);
        }

        public Task DeleteTimetable(int id)
        {
            var stored = Store.Update<List<StoredTimetable>, StoredTimetable>(StoreSections.Timetables, list =>
            {
                var s = list.FirstOrDefault(x => x.Timetable.Id == id) ?? throw new WebException(HttpStatusCode.NotFound, "Расписание не найдено");
                list.Remove(s);
                return s;
            });
            MarkTemplates(stored.Timetable.TemplateIds, false);
            return Task.CompletedTask;
        }

        public Task<TimetablePreview> GetCreatePreviewTimetable(DateTime month, TimetablesCreate create)
        {
            var weekdays = create.Weekdays.Select(w => ToDay(w.On, w.Times, w.WeeklyPatterns, w.MonthlyPatterns, w.YearlyPatterns, w.RandomPatterns)).ToList();
            var holidays = create.Holidays.Select(h => ToDay(h.On, null, h.WeeklyPatterns, h.MonthlyPatterns, h.YearlyPatterns, h.RandomPatterns)).ToList();
            return Task.FromResult(Preview(month, create.StartDateTime, create.FinishDateTime, weekdays, holidays));
        }

        public Task<TimetablePreview> GetEditPreviewTimetable(int id, DateTime month, TimetablesEdit edit)
        {
            var t = Find(id).Timetable;
            return Task.FromResult(Preview(month, edit.StartDateTime ?? t.StartDateTime, edit.FinishDateTime ?? t.FinishDateTime,
                edit.Weekdays ?? t.Weekdays, edit.Holidays ?? t.Holidays));
        }

        public Task<IEnumerable<TimetableRun>> GetTimetableRuns(DateTime date, TimetableRunRequest request)
        {
            var day = date.Date;
            var runs = Timetables(request)
                .Select(s => new TimetableRun
                {
                    Schedule = s.Timetable,
                    Runs = TimetablePatterns.RunTimes(s.Timetable, day, day).Select(r => RunOf(s, r, request.Status)).Where(r => Total(r.Stats) > 0).ToList(),
                })
                .Where(r => r.Runs.Count > 0)
                .Skip((Math.Max(request.Page, 1) - 1) * Math.Max(request.Limit, 1))
                .Take(Math.Max(request.Limit, 1))
                .ToList();
            return Task.FromResult<IEnumerable<TimetableRun>>(runs);
        }

        public Task<IEnumerable<TimetableTaskInfo>> GetTimetableTasks(int id, DateTime date, TimetableTaskRequest request)
        {
            var stored = Find(id);
            var tasks = Store.List<TaskEntity>(StoreSections.Tasks);
            var result = TimetablePatterns.RunTimes(stored.Timetable, date.Date, date.Date)
                .SelectMany(run => stored.Timetable.TemplateIds.Select(templateId =>
                {
                    var created = stored.Runs.FirstOrDefault(r => r.Date == Day(run) && r.Time == Time(run) && r.TemplateId == templateId);
                    var task = tasks.FirstOrDefault(t => t.Id == created?.TaskId);
                    var template = tasks.FirstOrDefault(t => t.Id == templateId);
                    return new TimetableTaskInfo
                    {
                        Run = new Run { Date = Day(run), Time = Time(run) },
                        Task = task == null ? null : ToTimetableTask<TimetableTask>(task),
                        Template = template == null ? new TimetableTask { Id = templateId } : ToTimetableTask<TimetableTask>(template),
                        Fail = created?.Fail,
                    };
                }))
                .Skip((Math.Max(request.Page, 1) - 1) * Math.Max(request.Limit, 1))
                .Take(Math.Max(request.Limit, 1))
                .ToList();
            return Task.FromResult<IEnumerable<TimetableTaskInfo>>(result);
        }

        public Task<TimetableTemplateResult> GetTimetableTemplates(int id, TimetableTemplatesRequest request)
        {
            var ids = Find(id).Timetable.TemplateIds;
            var templates = Store.List<TaskEntity>(StoreSections.Tasks)
                .Where(t => ids.Contains(t.Id))
                .Where(t => string.IsNullOrWhiteSpace(request.TaskTitle) || (t.Title ?? "").Contains(request.TaskTitle, StringComparison.CurrentCultureIgnoreCase))
                .Where(t => request.WorkTypeId == null || request.WorkTypeId.Length == 0 || request.WorkTypeId.Contains(t.WorkTypeId))
                .Where(t => request.AssignedOrganizationId == null || request.AssignedOrganizationId.Length == 0 || request.AssignedOrganizationId.Contains(t.AssignedTo ?? 0))
                .Where(t => request.AssignedUserId == null || request.AssignedUserId.Length == 0 || request.AssignedUserId.Contains(t.AssignedToUser ?? 0))
                .Skip((Math.Max(request.Page, 1) - 1) * Math.Max(request.Limit, 1))
                .Take(Math.Max(request.Limit, 1))
                .Select(ToTimetableTask<TimetableTemplate>)
                .ToList();
            return Task.FromResult(new TimetableTemplateResult { Templates = templates });
        }

        public Task<TimetableStatResult> GetTimetablesStat(DateTime month, TimetablesStatsRequest request)
        {
            var first = new DateTime(month.Year, month.Month, 1);
            var last = first.AddMonths(1).AddDays(-1);
            var stats = new Dictionary<DateTime, TimetableStat>();
            foreach (var stored in Timetables(request))
            {
                foreach (var run in TimetablePatterns.RunTimes(stored.Timetable, first, last))
                {
                    var counted = RunOf(stored, run, request.Status).Stats;
                    if (Total(counted) == 0)
                        continue;
                    if (!stats.TryGetValue(run.Date, out var stat))
                        stats[run.Date] = stat = new TimetableStat { Date = Day(run) };
                    Add(stat, counted);
                }
            }

            return Task.FromResult(new TimetableStatResult { Stats = stats.OrderBy(s => s.Key).Select(s => s.Value).ToList() });
        }

        /// <summary>Creates the tasks of a run again from the timetable's templates.</summary>
        public Task RestartTimetable(int id, DateTime runDate)
        {
            var stored = Find(id);
            var run = TimetablePatterns.RunTimes(stored.Timetable, runDate.Date, runDate.Date)
                .OrderBy(r => Math.Abs((r - runDate).Ticks)).FirstOrDefault();
            if (run == default)
                throw new WebException(HttpStatusCode.BadRequest, "Нет запуска на эту дату");
            var tasks = new TasksServiceV2(_currentUserProvider);
            var created = new List<StoredRun>();
            foreach (var templateId in stored.Timetable.TemplateIds)
            {
                var template = Store.List<TaskEntity>(StoreSections.Tasks).FirstOrDefault(t => t.Id == templateId);
                if (template == null)
                {
                    created.Add(new StoredRun { Date = Day(run), Time = Time(run), TemplateId = templateId, Fail = "Шаблон не найден" });
                    continue;
                }

                var task = tasks.AddTask(new TaskCreate
                {
                    Title = template.Title,
                    Text = template.Text,
                    WorkTypeId = template.WorkTypeId,
                    PriorityId = template.PriorityId,
                    AssignedOrganizationId = template.AssignedTo,
                    AssignedUserId = template.AssignedToUser,
                    OrganizationId = template.OrganizationId,
                    ContractId = template.ContractId,
                    TaskDate = run.GetUnixTime(),
                    Deadline = stored.Timetable.Worktime is > 0 ? run.AddSeconds(stored.Timetable.Worktime.Value).GetUnixTime() : null,
                    Point = template.Longitude.HasValue && template.Latitude.HasValue ? new[] { template.Longitude.Value, template.Latitude.Value } : null,
                }).Result;
                created.Add(new StoredRun { Date = Day(run), Time = Time(run), TemplateId = templateId, TaskId = task.Id });
            }

            Store.Update<List<StoredTimetable>, int>(StoreSections.Timetables, list =>
            {
                var s = list.First(x => x.Timetable.Id == id);
                s.Runs.RemoveAll(r => r.Date == Day(run) && r.Time == Time(run));
                s.Runs.AddRange(created);
                return id;
            });
            return Task.CompletedTask;
        }

        private static StoredTimetable Find(int id) =>
            Store.List<StoredTimetable>(StoreSections.Timetables).FirstOrDefault(t => t.Timetable.Id == id)
            ?? throw new WebException(HttpStatusCode.NotFound, "Расписание не найдено");

        private static IEnumerable<StoredTimetable> Timetables(TimetablesStatsRequest request) =>
            Store.List<StoredTimetable>(StoreSections.Timetables)
                .Where(s => !s.Timetable.Archive)
                .Where(s => string.IsNullOrWhiteSpace(request.ScheduleTitle) || (s.Timetable.Title ?? "").Contains(request.ScheduleTitle, StringComparison.CurrentCultureIgnoreCase))
                .Where(s => request.OrganizationId == null || request.OrganizationId.Length == 0 || s.Timetable.Organization != null && request.OrganizationId.Contains(s.Timetable.Organization.Id))
                .Where(s => Empty(request.ContractIds) || s.Timetable.Contract != null && request.ContractIds.Contains(s.Timetable.Contract.Id))
                .Where(s => TemplatesMatch(s.Timetable, request.TaskTitle, request.WorkTypeId, request.PriorityId, request.AssignedOrganizationId, request.AssignedUserId));

        private static bool TemplatesMatch(Timetable t, string title, int[] workTypes, int[] priorities, int[] assignedOrgs, int[] assignedUsers)
        {
            if (string.IsNullOrWhiteSpace(title) && Empty(workTypes) && Empty(priorities) && Empty(assignedOrgs) && Empty(assignedUsers))
                return true;
            return Store.List<TaskEntity>(StoreSections.Tasks).Where(task => t.TemplateIds.Contains(task.Id)).Any(task =>
                (string.IsNullOrWhiteSpace(title) || (task.Title ?? "").Contains(title, StringComparison.CurrentCultureIgnoreCase)) &&
                (Empty(workTypes) || workTypes.Contains(task.WorkTypeId)) && (Empty(priorities) || priorities.Contains(task.PriorityId)) &&
                (Empty(assignedOrgs) || assignedOrgs.Contains(task.AssignedTo ?? 0)) && (Empty(assignedUsers) || assignedUsers.Contains(task.AssignedToUser ?? 0)));
        }

        private static bool Empty(int[] values) => values == null || values.Length == 0;

        /// <summary>
        /// The state of one run: planned in the future; else counted from the tasks created for it. With statuses asked
        /// (the schedule list's toggles), only their kinds are counted: planned; not created (missed, failed); in work;
        /// completed. The runs of a switched-off timetable are always counted as off.
        /// </summary>
        private static Run RunOf(StoredTimetable stored, DateTime run, ScheduleStatusFilter[] status = null)
        {
            var stat = new TimetableStat { Date = Day(run) };
            var t = stored.Timetable;
            if (!t.On)
            {
                stat.Off = t.TemplateIds.Count;
            }
            else if (run > DateTime.Now)
            {
                stat.Planned = t.TemplateIds.Count;
            }
            else
            {
                var tasks = Store.List<TaskEntity>(StoreSections.Tasks);
                var statuses = Store.List<Status>(StoreSections.Statuses);
                var expired = t.Worktime is > 0 && run.AddSeconds(t.Worktime.Value) < DateTime.Now;
                foreach (var templateId in t.TemplateIds)
                {
                    var created = stored.Runs.FirstOrDefault(r => r.Date == Day(run) && r.Time == Time(run) && r.TemplateId == templateId);
                    var task = tasks.FirstOrDefault(x => x.Id == created?.TaskId);
                    if (created?.Fail != null)
                        stat.Fail++;
                    else if (task == null)
                        stat.Missed++;
                    else if (statuses.FirstOrDefault(s => s.Id == task.StatusId)?.IsClosed == true)
                        _ = expired ? stat.DoneExpired++ : stat.DoneNotExpired++;
                    else
                        _ = expired ? stat.WorkingExpired++ : stat.WorkingNotExpired++;
                }
            }

            if (status != null)
            {
                bool Asked(params ScheduleStatusFilter[] kinds) => kinds.Any(status.Contains);
                var (planned, notCreated) = (Asked(ScheduleStatusFilter.Move_Next_Period, ScheduleStatusFilter.Plan_To_Do), Asked(ScheduleStatusFilter.Не_Создан, ScheduleStatusFilter.Work_Not_Created));
                var (working, done) = (Asked(ScheduleStatusFilter.Not_Completed, ScheduleStatusFilter.Part_Completed), Asked(ScheduleStatusFilter.Work_Completed, ScheduleStatusFilter.Completed_Without_Payment));
                stat.Planned = planned ? stat.Planned : 0;
                (stat.Missed, stat.Fail) = notCreated ? (stat.Missed, stat.Fail) : (0, 0);
                (stat.WorkingExpired, stat.WorkingNotExpired) = working ? (stat.WorkingExpired, stat.WorkingNotExpired) : (0, 0);
                (stat.DoneExpired, stat.DoneNotExpired) = done ? (stat.DoneExpired, stat.DoneNotExpired) : (0, 0);
            }

            return new Run { Date = Day(run), Time = Time(run), Stats = stat };
        }

        private static int Total(TimetableStat s) =>
            s.Off + s.Fail + s.New + s.Started + s.Checked + s.Planned + s.Missed + s.WorkingExpired + s.WorkingNotExpired + s.DoneExpired + s.DoneNotExpired;

        private static void Add(TimetableStat sum, TimetableStat run)
        {
            sum.Off += run.Off;
            sum.Fail += run.Fail;
            sum.Planned += run.Planned;
            sum.Missed += run.Missed;
            sum.WorkingExpired += run.WorkingExpired;
            sum.WorkingNotExpired += run.WorkingNotExpired;
            sum.DoneExpired += run.DoneExpired;
            sum.DoneNotExpired += run.DoneNotExpired;
        }

        private static TimetablePreview Preview(DateTime month, long? start, long? finish, List<Day> weekdays, List<Day> holidays)
        {
            var probe = new Timetable { On = true, StartDateTime = start, FinishDateTime = finish, Weekdays = weekdays, Holidays = new List<Day>() };
            var first = new DateTime(month.Year, month.Month, 1);
            var last = first.AddMonths(1).AddDays(-1);
            // The preview names its days "dd.MM.yyyy" (the client matches its calendar cells by that text).
            var runs = TimetablePatterns.RunTimes(probe, first, last).Select(r => new Run { Date = r.ToString("dd.MM.yyyy"), Time = Time(r) }).ToList();
            var holidayDays = TimetablePatterns.Days(new Timetable { StartDateTime = start, FinishDateTime = finish, Weekdays = holidays }, first, last)
                .Select(d => d.ToString("dd.MM.yyyy")).ToList();
            return new TimetablePreview { Runs = runs.Where(r => !holidayDays.Contains(r.Date)).ToList(), Holidays = holidayDays };
        }

        /// <summary>A task as the timetable lists it, its priority, work type, organisations and user named from the store.</summary>
        private static T ToTimetableTask<T>(TaskEntity t) where T : TimetableTask, new()
        {
            var organizations = Store.List<Organization>(StoreSections.Organizations);
            IdRef Org(int? id) => id is { } value ? new IdRef { Id = value, Name = organizations.FirstOrDefault(o => o.Id == value)?.Name } : null;
            var user = Store.List<StoredUser>(StoreSections.Users).FirstOrDefault(u => u.Id == t.AssignedToUser);
            return new T
            {
                Id = t.Id,
                Nomer = t.Nomer,
                Title = t.Title,
                Stage = (int)t.ConfirmedType,
                Priority = new IdRef { Id = t.PriorityId, Name = Store.List<Priority>(StoreSections.Priorities).FirstOrDefault(p => p.Id == t.PriorityId)?.Name },
                WorkType = new IdRef { Id = t.WorkTypeId, Name = Store.List<WorkType>(StoreSections.WorkTypes).FirstOrDefault(w => w.Id == t.WorkTypeId)?.Name },
                Organization = Org(t.OrganizationId),
                AssignedOrganization = Org(t.AssignedTo),
                AssignedUser = user == null ? null : new TimetableUser { Id = user.Id, Fio = user.Fio },
            };
        }

        private static void MarkTemplates(IEnumerable<int> ids, bool isTemplate)
        {
            var set = ids.ToHashSet();
            if (set.Count == 0)
                return;
            Store.Update<List<TaskEntity>, int>(StoreSections.Tasks, tasks =>
            {
                foreach (var t in tasks.Where(t => set.Contains(t.Id)))
                    t.IsTemplate = isTemplate;
                return set.Count;
            });
        }

        private static IdName ToOrganization(ScheduleOrganization org) => org == null ? null : new IdName
        {
            Id = org.Id,
            Name = org.Name ?? Store.List<Organization>(StoreSections.Organizations).FirstOrDefault(o => o.Id == org.Id)?.Name,
        };

        private static IdTitle ToContract(ScheduleContract contract) => contract?.Id == null ? null : new IdTitle
        {
            Id = contract.Id.Value,
            Title = Store.List<Models.JSON.Entities.Сontracts.Contract>(StoreSections.Contracts).FirstOrDefault(c => c.Id == contract.Id)?.Title,
        };

        private static Day ToDay(bool on, List<CreateTime> times, List<CreatePattern> weekly, List<CreatePattern> monthly, List<CreatePattern> yearly, List<CreatePattern> random) => new()
        {
            Id = Store.NextId("timetableDay"),
            On = on,
            Times = (times ?? new List<CreateTime>()).Select(t => new Time { Id = Store.NextId("timetableTime"), On = t.On, Time = t.Time }).ToList(),
            WeeklyPatterns = ToPatterns(weekly),
            MonthlyPatterns = ToPatterns(monthly),
            YearlyPatterns = ToPatterns(yearly),
            RandomPatterns = ToPatterns(random),
        };

        private static List<TimetablePattern> ToPatterns(List<CreatePattern> patterns) =>
            (patterns ?? new List<CreatePattern>()).Where(p => p != null)
            .Select(p => new TimetablePattern { Id = Store.NextId("timetablePattern"), On = p.On, Value = p.Value ?? new List<string>() }).ToList();

        private static Day WithIds(Day day)
        {
            day.Id ??= Store.NextId("timetableDay");
            foreach (var time in day.Times ?? new List<Time>())
                time.Id ??= Store.NextId("timetableTime");
            foreach (var p in new[] { day.WeeklyPatterns, day.MonthlyPatterns, day.YearlyPatterns, day.RandomPatterns }.Where(x => x != null).SelectMany(x => x))
                p.Id ??= Store.NextId("timetablePattern");
            return day;
        }

        private static string Day(DateTime run) => run.ToString("yyyy-MM-dd");

        private static string Time(DateTime run) => run.ToString("HH:mm");
    }
}
