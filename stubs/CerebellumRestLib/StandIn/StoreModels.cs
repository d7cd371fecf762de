// Stand-in for the task server: the shapes in which the local store keeps what the server would.
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.UserLocation;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.StandIn
{
    public static class StoreSections
    {
        public const string Session = "session";
        public const string Users = "users";
        public const string Clusters = "clusters";
        public const string Organizations = "organizations";
        public const string Statuses = "statuses";
        public const string Priorities = "priorities";
        public const string WorkTypes = "workTypes";
        public const string WorkTypeGroups = "workTypeGroups";
        public const string CustomFields = "customFields";
        public const string Stickers = "stickers";
        public const string Tags = "tags";
        public const string UserTypes = "userTypes";
        public const string Roles = "roles";
        public const string Contracts = "contracts";
        public const string Configuration = "configuration";
        public const string JavaOptions = "javaOptions";
        public const string ServiceObjects = "serviceObjects";
        public const string Tasks = "tasks";
        public const string Comments = "comments";
        public const string Files = "files";
        public const string ReadMessages = "readMessages";
        public const string Timetables = "timetables";
        public const string UserTracks = "userTracks";
    }

    public static class StoreChangeKinds
    {
        public const string Insert = "insert";
        public const string Update = "update";
        public const string Delete = "delete";
    }

    /// <summary>The signed-in login and the selected cluster (what the real client keeps in user.json).</summary>
    public class StoredSession
    {
        public string Login { get; set; }
        public string ServerUri { get; set; }
        public int? ClusterId { get; set; }
    }

    public class StoredUser : DepUser
    {
        public string Password { get; set; }
        public UserRole Role { get; set; }
        public List<int> ClusterIds { get; set; } = new();
        public double[] MapExtent { get; set; }
        public string AvatarFile { get; set; }
        public int? DefaultAssignedOrganizationId { get; set; }
    }

    public class StoredComment
    {
        public int TaskId { get; set; }
        public Comment Comment { get; set; }
    }

    /// <summary>An uploaded file: TaskId 0 until it is assigned to a task.</summary>
    public class StoredFile
    {
        public int TaskId { get; set; }
        public string StoredName { get; set; }
        public FileEntry Entry { get; set; }
    }

    public class StoredReadMessage
    {
        public int UserId { get; set; }
        public int ChatId { get; set; }
        public int MessageId { get; set; }
    }

    public class StoredTrackPoint
    {
        public int UserId { get; set; }
        public UserTrackPoint Point { get; set; }
    }

    public class StoredTimetable
    {
        public Timetable Timetable { get; set; }

        /// <summary>Runs (date "yyyy-MM-dd" and time "HH:mm") for which tasks were created, with their task ids.</summary>
        public List<StoredRun> Runs { get; set; } = new();
    }

    public class StoredRun
    {
        public string Date { get; set; }
        public string Time { get; set; }
        public int TemplateId { get; set; }
        public int? TaskId { get; set; }
        public string Fail { get; set; }
    }

    /// <summary>The positions (lon, lat) of a stored GeoJSON geometry (the map-layer stand-in's objects).</summary>
    public static class StoredGeometry
    {
        public static IEnumerable<double[]> Points(JToken geometry)
        {
            var coordinates = geometry?["coordinates"];
            if (coordinates == null)
                yield break;
            foreach (var point in Flatten(coordinates))
                yield return point;
        }

        private static IEnumerable<double[]> Flatten(JToken token)
        {
            if (token is JArray array && array.Count >= 2 && array[0].Type is JTokenType.Float or JTokenType.Integer)
            {
                yield return new[] { array[0].Value<double>(), array[1].Value<double>() };
                yield break;
            }

            foreach (var child in token.Children())
            foreach (var point in Flatten(child))
                yield return point;
        }
    }

    /// <summary>The title of a map-layer object: the values of its layer's title fields joined by spaces, or "#id" without any.</summary>
    public static class StoredObjectTitle
    {
        public static string Of(IEnumerable<string> titleFields, Func<string, object> attribute, long id)
        {
            var parts = (titleFields ?? Enumerable.Empty<string>()).Select(n => attribute(n)?.ToString()).Where(v => v != null).ToList();
            return parts.Count > 0 ? string.Join(" ", parts) : "#" + id;
        }
    }
}
