// Stand-in for CerebellumRestLib (task server client): helpers the client uses (time conversion,
// server errors, task capabilities computed from the signed-in user).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;

namespace CerebellumRestLib.Helpers
{
    /// <summary>Unix time conversions. Task dates travel as Unix seconds; layer values as milliseconds.</summary>
    public static class TimeExtensions
    {
        public static long GetUnixTime(this DateTime dateTime) => new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();

        public static long? GetUnixTime(this DateTime? dateTime) => dateTime?.GetUnixTime();

        public static DateTime ToLocalTime(this long unixTime) => DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;

        public static DateTime? ToLocalTime(this long? unixTime) => unixTime?.ToLocalTime();

        public static DateTime ToLocalTimeFromMS(this long unixTimeMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs).LocalDateTime;
    }

    /// <summary>An error answer of the task server.</summary>
    public class WebException : Exception
    {
        public WebException(HttpStatusCode statusCode, string message, string serverMessage = null) : base(message)
        {
            StatusCode = statusCode;
            ServerMessage = serverMessage ?? message;
        }

        public HttpStatusCode StatusCode { get; }
        public string ServerMessage { get; }
    }

    /// <summary>Rights on one task, read from the capability dictionary.</summary>
    public class CapabilityRights
    {
        private readonly Dictionary<string, bool> _caps;

        public CapabilityRights(Dictionary<string, bool> caps) => _caps = caps ?? new Dictionary<string, bool>();

        private bool Get(string key) => _caps.TryGetValue(key, out var value) && value;

        public bool CanEdit => Get("edit");
        public bool CanUpdate => Get("update");
        public bool CanDelete => Get("delete");
        public bool CanEditFiles => Get("edit_files");
        public bool CanAssignOrganisation => Get("assign_organisation");
        public bool CanAssignUser => Get("assign_user");
        public bool CanAssignStage => Get("assign_stage");
        public bool CanChangeStadium => Get("assign_stage");
        public bool CanUpdatePriority => Get("update_priority");
        public bool CanUpdateWorkType => Get("update_work_type");
        public bool CanUpdateCustomFields => Get("update_custom_fields");
        public bool CanUpdateParentTask => Get("update_parent_task");
        public bool CanUpdatePoint => Get("update_point");
        public bool CanAttachPhotoVideoFromGallery => Get("attach_photo_video_from_gallery");
    }

    public interface ICapabilitiesHelper
    {
        Task Initialize(IEnumerable<Organization> organizations, IEnumerable<DepUser> users);

        Dictionary<string, bool> TaskUnitCapability(TaskUnit task);
    }

    /// <summary>
    /// Computes the rights of the signed-in user on a task: administrators may do everything; the
    /// author, the assigned user and members of the author's or the assigned organisation may edit;
    /// everybody else may only read. A new task (Id 0) may be filled in by everybody.
    /// </summary>
    public class CapabilitiesHelper : ICapabilitiesHelper
    {
        private static readonly string[] EditKeys =
        {
            "edit", "update", "edit_files", "assign_organisation", "assign_user", "assign_stage", "update_priority",
            "update_work_type", "update_custom_fields", "update_parent_task", "update_point", "attach_photo_video_from_gallery",
        };

        private readonly ICurrentUserProvider _currentUserProvider;
        private Dictionary<int, List<int>> _userOrganizations = new();

        public CapabilitiesHelper(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        public Task Initialize(IEnumerable<Organization> organizations, IEnumerable<DepUser> users)
        {
            _userOrganizations = (users ?? Enumerable.Empty<DepUser>()).ToDictionary(
                u => u.Id,
                u => (u.OrganizationIds ?? new List<int>()).Concat(u.DepartmentId.HasValue ? new[] { u.DepartmentId.Value } : Array.Empty<int>()).ToList());
            return Task.CompletedTask;
        }

        public Dictionary<string, bool> TaskUnitCapability(TaskUnit task)
        {
            var user = _currentUserProvider.GetCurrentUser();
            var isAdmin = user != null && user.Role is UserRole.SuperAdmin or UserRole.Admin or UserRole.Administrator;
            var orgs = user == null ? new List<int>()
                : _userOrganizations.TryGetValue(user.Id, out var known) ? known
                : user.DepartamentId.HasValue ? new List<int> { user.DepartamentId.Value } : new List<int>();
            var mine = task == null || task.Id == 0 || user != null && (task.UserId == user.Id || task.AssignedToUser == user.Id
                || orgs.Contains(task.OrganizationId) || task.AssignedTo.HasValue && orgs.Contains(task.AssignedTo.Value));
            var canEdit = isAdmin || mine;
            var caps = EditKeys.ToDictionary(k => k, _ => canEdit);
            caps["delete"] = isAdmin || user != null && task != null && task.UserId == user.Id;
            caps["view"] = true;
            return caps;
        }
    }
}
