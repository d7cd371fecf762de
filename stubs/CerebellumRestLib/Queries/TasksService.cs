// Stand-in for CerebellumRestLib's task service: tasks and their comments are kept in the local
// store; lists are filtered, sorted and paged there, and every change is announced by the store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CerebellumRestLib.Helpers;
using WebException = CerebellumRestLib.Helpers.WebException;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.Queries.Services
{
    public class TasksServiceV2 : ITasksServiceV2
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public TasksServiceV2(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        private static LocalStore Store => LocalStore.Instance;

        private int CurrentUserId => _currentUserProvider.GetCurrentUser()?.Id ?? 0;

        public Task<CountableList<TaskEntity>> GetTasks(TaskListRequest request)
        {
            var all = Filter(request).ToList();
            var limit = request.Limit > 0 ? request.Limit : 100;
            IEnumerable<TaskEntity> page = all;
            if (request.AfterId > 0 && all.Any(t => t.Id == request.AfterId))
                page = all.SkipWhile(t => t.Id != request.AfterId).Skip(1);
            else
                page = all.Skip((Math.Max(request.Page, 1) - 1) * limit);
            return Task.FromResult(new CountableList<TaskEntity>(page.Take(limit).ToList(), all.Count));
        }

        public Task<CountableList<TaskEntity>> GetTaskList(TaskListRequest request) => GetTasks(request);

        public Task<TaskEntity> GetTask(long taskId)
        {
            var task = Store.List<TaskEntity>(StoreSections.Tasks).FirstOrDefault(t => t.Id == taskId)
                       ?? throw new WebException(HttpStatusCode.NotFound, "Такого задания не существует!");
            return Task.FromResult(TaskView.Complete(task, CurrentUserId));
        }

        public Task<TaskEntity> AddTask(TaskCreate create)
        {
            var user = _currentUserProvider.GetCurrentUser();
            var now = DateTime.Now.GetUnixTime();
            FillFromServiceObject(create);
            var id = Store.NextId("task");
            var statuses = Store.List<Status>(StoreSections.Statuses);
            var task = new TaskEntity
            {
                Id = id,
                Nomer = id,
                Title = create.Title,
                Text = create.Text,
                WorkTypeId = create.WorkTypeId ?? 0,
                PriorityId = create.PriorityId ?? 0,
                StatusId = create.StatusId ?? statuses.FirstOrDefault(s => !s.IsClosed)?.Id ?? 0,
                ConfirmedType = TaskConfirmedType.InWork,
                AssignedTo = create.AssignedOrganizationId,
                AssignedToUser = create.AssignedUserId,
                OrganizationId = create.OrganizationId ?? user?.DepartamentId ?? 0,
                UserId = user?.Id ?? 0,
                ContractId = create.ContractId,
                TaskDate = create.TaskDate ?? now,
                UpdateDate = now,
                Deadline = create.Deadline,
                ServiceObjectId = create.ServiceObjectId,
                ServiceObjectLayerId = create.ServiceObjectLayerId,
                Latitude = create.Point?.Length > 1 ? create.Point[1] : null,
                Longitude = create.Point?.Length > 1 ? create.Point[0] : null,
                Parent = create.ParentId is > 0 ? new ParentTask { Id = create.ParentId.Value } : null,
                CustomFieldDictionary = ToFieldData(create.Fields),
            };
            Store.Update<List<TaskEntity>, TaskEntity>(StoreSections.Tasks, tasks =>
            {
                tasks.Add(task);
                return task;
            }, t => new StoreChangedEventArgs(StoreSections.Tasks, StoreChangeKinds.Insert, t.Id, task.UserId, t));
            return GetTask(id);
        }

        /// <summary>
        /// For a task of a layer object, fills what the client left to the server: the title, text and custom fields
        /// that the layer's field mapping makes from the object's attributes, and the point from the object's geometry.
        /// </summary>
        private static void FillFromServiceObject(TaskCreate create)
        {
            var feature = Store.List<JObject>("features") // the map-layer stand-in's objects
                .FirstOrDefault(f => (long?)f["LayerId"] == create.ServiceObjectLayerId && (long?)f["Id"] == create.ServiceObjectId);
            if (feature == null)
                return;
            var mapping = Store.List<ServiceObjects>(StoreSections.ServiceObjects).FirstOrDefault(m => m.Layer?.Id == create.ServiceObjectLayerId);
            string Value(FieldsMapping m) => string.Format(CultureInfo.InvariantCulture, m.Format ?? "{0}",
                m.Fields.Select(name => feature["Attributes"]?[name]?.ToObject<object>()).ToArray());
            var customFields = Store.List<CustomField>(StoreSections.CustomFields);
            foreach (var m in mapping?.FieldsMapping ?? new List<FieldsMapping>())
            {
                if (m.Type == "Title")
                    create.Title ??= Value(m);
                else if (m.Type == "Description")
                    create.Text ??= Value(m);
                else if (m.Type == "CustomField" && customFields.FirstOrDefault(f => f.Id == m.CustomFieldId) is { } field)
                    (create.Fields ??= new Dictionary<string, CustomFieldValue>()).TryAdd(field.Translit, new CustomFieldValue(field.Id, Value(m)));
            }

            var points = StoredGeometry.Points(feature["Geometry"]).ToList();
            if (create.Point == null && points.Count > 0)
                create.Point = new[] { points.Average(p => p[0]), points.Average(p => p[1]) };
        }

        public Task<TaskEntity> EditTask(long taskId, TaskEdit edit, List<string> updateColumns = null)
        {
            var view = new TaskView();
            (string Field, string Value)[] before = null;
            var oldStatusId = 0;
            var saved = Store.Update<List<TaskEntity>, TaskEntity>(StoreSections.Tasks, tasks =>
            {
                var task = tasks.FirstOrDefault(t => t.Id == taskId) ?? throw new WebException(HttpStatusCode.NotFound, "Такого задания не существует!");
                before = view.Shown(task);
                oldStatusId = task.StatusId;
                if (edit.Title != null) task.Title = edit.Title;
                if (edit.Text != null) task.Text = edit.Text;
                if (edit.WorkTypeId.HasValue) task.WorkTypeId = edit.WorkTypeId.Value;
                if (edit.PriorityId.HasValue) task.PriorityId = edit.PriorityId.Value;
                if (edit.StatusId.HasValue) task.StatusId = edit.StatusId.Value;
                if (edit.AssignedOrganizationId.HasValue) task.AssignedTo = edit.AssignedOrganizationId.Value == 0 ? null : edit.AssignedOrganizationId;
                if (edit.AssignedUserId.HasValue)
                {
                    task.AssignedToUser = edit.AssignedUserId.Value == 0 ? null : edit.AssignedUserId;
                    task.AssignedChangeDate = DateTime.Now.GetUnixTime();
                }

                if (edit.Deadline.HasValue) task.Deadline = edit.Deadline.Value == 0 ? null : edit.Deadline;
                if (edit.ParentId.HasValue) task.Parent = edit.ParentId.Value > 0 ? new ParentTask { Id = edit.ParentId.Value } : null;
                if (edit.ServiceObjectId.HasValue) task.ServiceObjectId = edit.ServiceObjectId;
                if (edit.ServiceObjectLayerId.HasValue) task.ServiceObjectLayerId = edit.ServiceObjectLayerId;
                if (edit.Point?.Length > 1)
                {
                    task.Longitude = edit.Point[0];
                    task.Latitude = edit.Point[1];
                }

                if (edit.IsTemplate.HasValue) task.IsTemplate = edit.IsTemplate.Value;
                if (edit.PhotoMain.HasValue) task.NumMainPhoto = edit.PhotoMain.Value + 1;
                if (edit.Stage.HasValue) task.ConfirmedType = edit.Stage.Value;
                task.CustomFieldDictionary ??= new Dictionary<string, FieldData>();
                foreach (var field in ToFieldData(edit.Fields))
                    task.CustomFieldDictionary[field.Key] = field.Value;
                // Columns the caller lists are written even where the edit leaves them empty (unfastening clears parent_id).
                if (updateColumns?.Contains("parent_id") == true && !edit.ParentId.HasValue) task.Parent = null;
                task.UpdateDate = DateTime.Now.GetUnixTime();
                return task;
            }, t => new StoreChangedEventArgs(StoreSections.Tasks, StoreChangeKinds.Update, t.Id, CurrentUserId, t));
            // An edit that changed what the user sees is written into the task's history, as the server does.
            // The stage change goes into both pairs of the diff: the client's comments (DesktopCoreLib's CommentM) read OldStatus/NewStatus.
            var changes = before.Zip(view.Shown(saved), (o, n) => (o.Field, Old: o.Value, New: n.Value)).Where(c => (c.Old ?? "") != (c.New ?? "")).ToList();
            if (changes.Count > 0)
                AddHistory((int)taskId, _currentUserProvider.GetCurrentUser(), 2, "",
                    "<ul>" + string.Concat(changes.Select(c => $"<li><b>{c.Field}</b>: {c.Old} → {c.New}</li>")) + "</ul>", null,
                    oldStatusId == saved.StatusId ? null : new CommentDiff { OldStatus = view.Status(oldStatusId), NewStatus = view.Status(saved.StatusId),
                        OldAssignedStatus = view.Status(oldStatusId), NewAssignedStatus = view.Status(saved.StatusId) });
            return GetTask(taskId);
        }

        public Task DeleteTask(long taskId)
        {
            Store.Update<List<TaskEntity>, TaskEntity>(StoreSections.Tasks, tasks =>
            {
                var task = tasks.FirstOrDefault(t => t.Id == taskId) ?? throw new WebException(HttpStatusCode.NotFound, "Такого задания не существует!");
                tasks.Remove(task);
                return task;
            }, t => new StoreChangedEventArgs(StoreSections.Tasks, StoreChangeKinds.Delete, t.Id, CurrentUserId, t));
            return Task.CompletedTask;
        }

        public Task<Distribution> GetDistribution(TaskListRequest request)
        {
            var tasks = Filter(request).ToList();
            var distribution = new Distribution
            {
                Statuses = tasks.GroupBy(t => t.StatusId).ToDictionary(g => g.Key, g => g.Count()),
                Priorities = tasks.GroupBy(t => t.PriorityId).ToDictionary(g => g.Key, g => g.Count()),
                WorkTypes = tasks.GroupBy(t => t.WorkTypeId).ToDictionary(g => g.Key, g => g.Count()),
                Stadiums = tasks.GroupBy(t => (int)t.ConfirmedType).ToDictionary(g => g.Key, g => g.Count()),
            };
            return Task.FromResult(distribution);
        }

        public Task<IEnumerable<TaskPoint>> GetPointsList(TaskListRequest request, bool withCustomFieldsGeom)
        {
            var limit = request.Limit > 0 ? request.Limit : 5000;
            var points = Filter(request)
                .Where(t => t.Latitude.HasValue && t.Longitude.HasValue)
                .Skip((Math.Max(request.Page, 1) - 1) * limit)
                .Take(limit)
                .Select(t => new TaskPoint
                {
                    Id = t.Id,
                    Title = t.Title,
                    Lat = t.Latitude,
                    Lon = t.Longitude,
                    AssignedStatus = t.StatusId,
                })
                .ToList();
            return Task.FromResult<IEnumerable<TaskPoint>>(points);
        }

        public Task<IEnumerable<Comment>> GetTaskCommentsList(int taskId, int page, int limit)
        {
            var comments = Store.List<StoredComment>(StoreSections.Comments)
                .Where(c => c.TaskId == taskId)
                .Select(c => c.Comment)
                .OrderByDescending(c => c.Date)
                .Skip((Math.Max(page, 1) - 1) * Math.Max(limit, 1))
                .Take(Math.Max(limit, 1))
                .ToList();
            return Task.FromResult<IEnumerable<Comment>>(comments);
        }

        public Task<Comment> AddComment(int taskId, string text, int? parentCommentId) =>
            Task.FromResult(AddHistory(taskId, _currentUserProvider.GetCurrentUser(), 1, text, null, parentCommentId, null));

        /// <summary>Adds a message (type 1) or a change note (type 2) to a task's history and announces it.</summary>
        internal static Comment AddHistory(int taskId, Models.User user, int type, string text, string updateText, int? parentCommentId, CommentDiff diff)
        {
            var stored = Store.Update<List<StoredComment>, StoredComment>(StoreSections.Comments, comments =>
            {
                var number = comments.Where(c => c.TaskId == taskId).Select(c => c.Comment.ChatMessageNumber).DefaultIfEmpty(0).Max() + 1;
                var comment = new StoredComment
                {
                    TaskId = taskId,
                    Comment = new Comment
                    {
                        Id = Store.NextId("comment"),
                        NewsId = taskId,
                        ChatId = taskId,
                        ChatMessageNumber = number,
                        CommentText = text,
                        UpdateText = updateText,
                        Date = DateTime.Now,
                        Fio = user?.FullName,
                        UserId = user?.Id ?? 0,
                        Type = type,
                        ParentComment = comments.FirstOrDefault(c => c.Comment.Id == parentCommentId)?.Comment,
                        Diff = diff,
                    },
                };
                comments.Add(comment);
                return comment;
            }, c => new StoreChangedEventArgs(StoreSections.Comments, StoreChangeKinds.Insert, c.Comment.Id, c.Comment.UserId, c));
            return stored.Comment;
        }

        private IEnumerable<TaskEntity> Filter(TaskListRequest r)
        {
            var clusterId = _currentUserProvider.GetRequestHandler()?.GetCurrentClusterId();
            var clusterOrgs = clusterId == null ? null
                : Store.List<Organization>(StoreSections.Organizations).Where(o => o.ClusterId == null || o.ClusterId == clusterId).Select(o => o.Id).ToHashSet();
            var scheduleTasks = r.ScheduleIds?.Length > 0
                ? Store.List<StoredTimetable>(StoreSections.Timetables)
                    .Where(t => r.ScheduleIds.Contains(t.Timetable.Id))
                    .SelectMany(t => t.Runs.Where(run => run.TaskId.HasValue).Select(run => run.TaskId.Value).Concat(t.Timetable.TemplateIds))
                    .ToHashSet()
                : null;
            var search = r.Search?.Trim();
            var tasks = Store.List<TaskEntity>(StoreSections.Tasks).Where(t =>
                (clusterOrgs == null || clusterOrgs.Contains(t.OrganizationId)) &&
                (r.No == null || t.Nomer == r.No) &&
                (string.IsNullOrEmpty(search) || Contains(t.Title, search) || Contains(t.Text, search) || t.Nomer.ToString() == search) &&
                In(r.StatusIds, t.StatusId) && In(r.PriorityIds, t.PriorityId) && In(r.WorkTypeIds, t.WorkTypeId) &&
                In(r.Stages, (int)t.ConfirmedType) && In(r.OrganizationIds, t.OrganizationId) &&
                In(r.AssignedOrganizationIds, t.AssignedTo ?? 0) && In(r.AssignedUserIds, t.AssignedToUser ?? 0) &&
                In(r.CreatorUserIds, t.UserId) && In(r.ContractIds, t.ContractId ?? 0) && In(r.ParentId, t.Parent?.Id ?? 0) &&
                (scheduleTasks == null || scheduleTasks.Contains(t.Id)) &&
                (r.ServiceObjectIds == null || r.ServiceObjectIds.Length == 0 || t.ServiceObjectId.HasValue && r.ServiceObjectIds.Contains((int)t.ServiceObjectId.Value)) &&
                (r.ServiceObjectLayerId == null || t.ServiceObjectLayerId == r.ServiceObjectLayerId) &&
                (r.IsTemplate == null ? !t.IsTemplate || scheduleTasks != null : t.IsTemplate == r.IsTemplate) &&
                (r.DateFrom == null || t.TaskDate >= r.DateFrom) && (r.DateTo == null || t.TaskDate <= r.DateTo) &&
                (r.DeadlineFrom == null || t.Deadline >= r.DeadlineFrom) && (r.DeadlineTo == null || t.Deadline <= r.DeadlineTo) &&
                (r.CustomFields == null || r.CustomFields.All(f => FieldMatches(t, f.Key, f.Value))));
            var userId = CurrentUserId;
            var view = new TaskView();
            return Sort(tasks, r.SortBy, r.SortDirection).Select(t => view.Fill(t, userId));
        }

        private static IEnumerable<TaskEntity> Sort(IEnumerable<TaskEntity> tasks, string sortBy, string direction)
        {
            Func<TaskEntity, object> key = (sortBy ?? "update_date").ToLowerInvariant() switch
            {
                "task_date" => t => t.TaskDate,
                "deadline" => t => t.Deadline ?? long.MaxValue,
                "nomer" => t => t.Nomer,
                "priority" => t => t.PriorityId,
                "title" => t => t.Title ?? string.Empty,
                _ => t => t.UpdateDate,
            };
            var ascending = string.Equals(direction, "asc", StringComparison.OrdinalIgnoreCase);
            return ascending ? tasks.OrderBy(key).ThenBy(t => t.Id) : tasks.OrderByDescending(key).ThenByDescending(t => t.Id);
        }

        /// <summary>
        /// Applies one custom-field condition, given as {"name":..,"op":..,"value":..} with op one of
        /// CONTAINS, NOT CONTAINS, BEGINS, ENDS, EQ, NE, LT, LE, GT, GE, EMPTY, NOT EMPTY.
        /// </summary>
        private static bool FieldMatches(TaskEntity task, string name, string json)
        {
            var condition = Newtonsoft.Json.Linq.JObject.Parse(json);
            var op = ((string)condition["op"] ?? "EQ").ToUpperInvariant();
            var wanted = condition["value"]?.ToString();
            var value = task.CustomFieldDictionary != null && task.CustomFieldDictionary.TryGetValue(name, out var data) ? data?.Value?.ToString() : null;
            if (op == "EMPTY")
                return string.IsNullOrEmpty(value);
            if (op == "NOT EMPTY")
                return !string.IsNullOrEmpty(value);
            if (value == null)
                return op == "NE" || op == "NOT CONTAINS";
            var numeric = double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var x) &
                          double.TryParse(wanted, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var y);
            var order = numeric ? x.CompareTo(y) : string.Compare(value, wanted, StringComparison.CurrentCultureIgnoreCase);
            return op switch
            {
                "CONTAINS" => Contains(value, wanted),
                "NOT CONTAINS" => !Contains(value, wanted),
                "BEGINS" => value.StartsWith(wanted ?? "", StringComparison.CurrentCultureIgnoreCase),
                "ENDS" => value.EndsWith(wanted ?? "", StringComparison.CurrentCultureIgnoreCase),
                "NE" => order != 0,
                "LT" => order < 0,
                "LE" => order <= 0,
                "GT" => order > 0,
                "GE" => order >= 0,
                _ => order == 0,
            };
        }

        private static bool In(int[] wanted, int value) => wanted == null || wanted.Length == 0 || wanted.Contains(value);

        private static bool Contains(string text, string part) =>
            text != null && part != null && text.Contains(part, StringComparison.CurrentCultureIgnoreCase);

        private static Dictionary<string, FieldData> ToFieldData(Dictionary<string, CustomFieldValue> fields) =>
            (fields ?? new Dictionary<string, CustomFieldValue>())
            .Where(f => f.Value != null)
            .ToDictionary(f => f.Key, f => new FieldData { FieldId = f.Value.FieldId, Value = f.Value.Value });
    }

    /// <summary>Fills the names, files and counts of stored tasks from the rest of the store (read once per list).</summary>
    internal sealed class TaskView
    {
        private readonly List<Organization> _orgs;
        private readonly List<StoredUser> _users;
        private readonly List<Status> _statuses;
        private readonly List<Priority> _priorities;
        private readonly List<WorkType> _workTypes;
        private readonly List<Models.JSON.Entities.Сontracts.Contract> _contracts;
        private readonly ILookup<int, FileEntry> _files;
        private readonly List<StoredComment> _comments;
        private readonly List<StoredReadMessage> _read;
        private readonly Dictionary<int, TaskEntity> _tasks;
        private readonly List<JObject> _layers;
        private readonly List<JObject> _features;

        public TaskView()
        {
            var store = LocalStore.Instance;
            _orgs = store.List<Organization>(StoreSections.Organizations);
            _users = store.List<StoredUser>(StoreSections.Users);
            _statuses = store.List<Status>(StoreSections.Statuses);
            _priorities = store.List<Priority>(StoreSections.Priorities);
            _workTypes = store.List<WorkType>(StoreSections.WorkTypes);
            _contracts = store.List<Models.JSON.Entities.Сontracts.Contract>(StoreSections.Contracts);
            _files = store.List<StoredFile>(StoreSections.Files).ToLookup(f => f.TaskId, f => f.Entry);
            _comments = store.List<StoredComment>(StoreSections.Comments);
            _read = store.List<StoredReadMessage>(StoreSections.ReadMessages);
            _tasks = store.List<TaskEntity>(StoreSections.Tasks).ToDictionary(t => t.Id);
            _layers = store.List<JObject>("layers"); // the map-layer stand-in's layers and objects
            _features = store.List<JObject>("features");
        }

        public static TaskEntity Complete(TaskEntity task, int userId) => new TaskView().Fill(task, userId);

        public TaskEntity Fill(TaskEntity task, int userId)
        {
            task.OrganizationTitle = Org(task.OrganizationId);
            task.AssignedOrganizationName = Org(task.AssignedTo);
            task.UserFio = Fio(task.UserId);
            task.AssignedUserFio = Fio(task.AssignedToUser);
            task.StatusName = _statuses.FirstOrDefault(s => s.Id == task.StatusId)?.Name;
            task.PriorityName = _priorities.FirstOrDefault(p => p.Id == task.PriorityId)?.Name;
            task.WorkTypeName = _workTypes.FirstOrDefault(w => w.Id == task.WorkTypeId)?.Name;
            task.ContractTitle = _contracts.FirstOrDefault(c => c.Id == task.ContractId)?.Title;
            if (task.ServiceObjectId.HasValue && _layers.FirstOrDefault(l => (long?)l["Id"] == task.ServiceObjectLayerId) is { } layer)
            {
                var attributes = _features.FirstOrDefault(f => (long?)f["LayerId"] == task.ServiceObjectLayerId && (long?)f["Id"] == task.ServiceObjectId)?["Attributes"];
                task.ServiceObjectLayerTitle = (string)layer["Title"];
                task.ServiceObjectTitle = StoredObjectTitle.Of(layer.SelectToken("TitleFields.Fields")?.Values<string>(),
                    n => attributes?[n] is JValue { Value: { } v } ? v : null, task.ServiceObjectId.Value);
            }

            task.Attachments = _files[task.Id].OrderBy(f => f.Num).ToList();
            var read = _read.Where(m => m.UserId == userId && m.ChatId == task.Id).Select(m => m.MessageId).DefaultIfEmpty(0).Max();
            task.UnreadMessageCount = _comments.Count(c => c.TaskId == task.Id && c.Comment.UserId != userId && c.Comment.ChatMessageNumber > read);
            if (task.Parent != null && _tasks.TryGetValue(task.Parent.Id, out var parent))
            {
                task.Parent = new ParentTask
                {
                    Id = parent.Id,
                    Nomer = parent.Nomer,
                    Title = parent.Title,
                    TaskDate = parent.TaskDate,
                    StatusId = parent.StatusId,
                    StatusName = _statuses.FirstOrDefault(s => s.Id == parent.StatusId)?.Name,
                    PriorityId = parent.PriorityId,
                    PriorityName = _priorities.FirstOrDefault(p => p.Id == parent.PriorityId)?.Name,
                    WorkTypeId = parent.WorkTypeId,
                    WorkTypeName = _workTypes.FirstOrDefault(w => w.Id == parent.WorkTypeId)?.Name,
                    OrganizationId = parent.OrganizationId,
                    OrganizationTitle = Org(parent.OrganizationId),
                    AssignedTo = parent.AssignedTo,
                    AssignedOrganizationName = Org(parent.AssignedTo),
                    AssignedToUser = parent.AssignedToUser,
                    AssignedUserFio = Fio(parent.AssignedToUser),
                    ConfirmedType = parent.ConfirmedType,
                };
            }

            return task;
        }

        /// <summary>The fields of a task that a user edits, by the names the client shows, with their shown values.</summary>
        public (string Field, string Value)[] Shown(TaskEntity t) => new[]
        {
            ("Заголовок", t.Title), ("Текст задачи", t.Text), ("Вид работ", _workTypes.FirstOrDefault(w => w.Id == t.WorkTypeId)?.Name),
            ("Приоритет", _priorities.FirstOrDefault(p => p.Id == t.PriorityId)?.Name), ("Организация исполнителя", Org(t.AssignedTo)),
            ("Исполнитель", Fio(t.AssignedToUser)), ("Статус", Status(t.StatusId)?.Name),
            ("Состояние", new[] { "Отклонено", "В работе", "Выполнено" }[(int)t.ConfirmedType]), ("Срок", t.Deadline?.ToLocalTime().ToString("dd.MM.yyyy")),
        };

        public Status Status(int id) => _statuses.FirstOrDefault(s => s.Id == id);

        private string Org(int? id) => _orgs.FirstOrDefault(o => o.Id == id)?.Name;

        private string Fio(int? id) => _users.FirstOrDefault(u => u.Id == id)?.Fio;
    }
}
