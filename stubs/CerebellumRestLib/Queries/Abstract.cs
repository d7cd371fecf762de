// Stand-in for CerebellumRestLib (task server client): the service and provider contracts the
// IxleZo client calls, with the call shapes of its call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.Events;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Entities.UserLocation;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib
{
    /// <summary>Carries the session state of requests to the task server (the selected cluster).</summary>
    public interface IRequestHandler
    {
        int? GetCurrentClusterId();

        void SetCurrentClusterId(int? clusterId);
    }
}

namespace CerebellumRestLib.Queries
{
    public delegate void ProgressDelegate(long bytes, long totalBytes, long totalBytesExpected);

    /// <summary>A file to be sent to the server.</summary>
    public class FileModel
    {
        public FileInfo FileInfo { get; init; }
        public FileType FileType { get; init; }
        public string FileName => FileInfo?.Name;
        public string Author { get; init; }
        public long? CreateDate { get; init; }
        public string Origin { get; init; }
        public int? StickerId { get; init; }
        public string AttachmentInfo { get; init; }
    }

    public class LocalFileModel : FileModel
    {
    }
}

namespace CerebellumRestLib.Queries.Providers.Abstract
{
    public interface ICurrentUserProvider
    {
        event EventHandler<TokenChangedEventArgs> TokenChanged;

        event EventHandler<DictionariesChangedEventArgs> DictionariesChanged;

        User GetCurrentUser();

        IRequestHandler GetRequestHandler();
    }
}

namespace CerebellumRestLib.Queries.Services.Abstract
{
    public interface IAuthorizationService
    {
        /// <summary>Signs in; answers the signed-in user or throws a WebException (401).</summary>
        Task<User> Authorize(string login, string password);
    }

    public interface ISystemService
    {
    }

    public interface ICapabilityServiceV2
    {
    }

    public interface IServiceObjectsService
    {
    }

    public interface IVersionService
    {
    }

    public interface ITasksServiceV2
    {
        Task<CountableList<TaskEntity>> GetTasks(TaskListRequest request);

        Task<CountableList<TaskEntity>> GetTaskList(TaskListRequest request);

        Task<TaskEntity> GetTask(long taskId);

        Task<TaskEntity> AddTask(TaskCreate task);

        Task<TaskEntity> EditTask(long taskId, TaskEdit edit, List<string> updateColumns = null);

        Task DeleteTask(long taskId);

        Task<Distribution> GetDistribution(TaskListRequest request);

        Task<IEnumerable<TaskPoint>> GetPointsList(TaskListRequest request, bool withCustomFieldsGeom);

        Task<IEnumerable<Comment>> GetTaskCommentsList(int taskId, int page, int limit);

        Task<Comment> AddComment(int taskId, string text, int? parentCommentId);
    }

    public interface IAttachmentsService
    {
        Task<List<FileEntry>> GetFiles(int taskId, FileType fileType);

        Task<IEnumerable<Attachment>> UploadFiles(FileModel[] files, ProgressDelegate progress, CancellationToken cancellationToken);

        Task AssignAttachments(int taskId, List<Attachment> attachments);

        Task RemoveFile(int taskId, int fileId, FileType fileType);

        Task<IEnumerable<StickerInfo>> GetStickers();

        Task AssignStickers(int taskId, List<AssignedSticker> stickers);

        Task SetSticker(FileType fileType, int fileId, int stickerId, CancellationToken cancellationToken = default, ProgressDelegate progress = null);
    }

    public interface IDictionariesService
    {
        Task<CountableList<CustomField>> GetCustomFields();

        Task<CountableList<CustomField>> GetFields();

        Task<CountableList<Status>> GetStatuses();

        Task<CountableList<Priority>> GetPriorities();

        Task<List<WorkTypeGroup>> GetWorkTypeGroups(bool withTypes);

        Task<CountableList<WorkType>> GetWorkTypesCompressed(bool all, bool withDeleted = false);
    }

    public interface IUsersService
    {
        Task<CurrentUserInfo> GetCurrentUser();

        Task<List<DepUser>> GetDepUsers();

        Task<IEnumerable<UserRoleInfo>> GetRoles();

        Task<List<Tag>> GetTagsList(int pageOffset, int limit);

        Task<List<UserType>> GetUserTypes(int pageOffset, int limit);

        Task<DepUser> EditUser(int userId, UserEdit user);

        Task DeleteAvatar(int userId);

        Task<Stream> GetUserAvatarCrop(int userId, int width, int height);
    }

    public interface IOrganizationsService
    {
        Task<List<Organization>> GetOrganizations(bool childOrg);
    }

    public interface IClustersService
    {
        Task<IEnumerable<Cluster>> GetClusters(ClusterListRequest request);
    }

    public interface IContractsService
    {
        Task<ItemsList<Contract>> GetСontracts(ContractListRequest request);
    }

    public interface IConfigurationService
    {
        Task<Configuration> GetConfiguration();

        Task<JObject> GetAllConfiguration();

        Task<JavaOptionsConfiguration> GetJavaOptionConfiguration();

        Task<ItemsList<ServiceObjects>> GetServiceObjectsConfigurations(MappingListRequest request);
    }

    public interface IChatsService
    {
        Task ReadMessage(int chatId, int messageId);
    }

    public interface IUsersLocationService
    {
        Task<UserTrackPoint[]> GetUserTrack(int userId, DateTimeOffset start, DateTimeOffset end);
    }

    public interface IFilesLoaderService
    {
        /// <summary>Stores a file and answers the name it is stored under.</summary>
        Task<string> UploadFiles(LocalFileModel file);
    }

    public interface ITimetableServices
    {
        Task<CountableList<Timetable>> GetTimeTables(TimetablesListRequest request);

        Task<Timetable> GetTimeTable(int id);

        Task<Timetable> AddNewTimeTable(TimetablesCreate timetable);

        Task<Timetable> EditTimeTable(int id, TimetablesEdit timetable);

        Task DeleteTimetable(int id);

        Task<TimetablePreview> GetCreatePreviewTimetable(DateTime month, TimetablesCreate timetable);

        Task<TimetablePreview> GetEditPreviewTimetable(int id, DateTime month, TimetablesEdit timetable);

        Task<IEnumerable<TimetableRun>> GetTimetableRuns(DateTime date, TimetableRunRequest request);

        Task<IEnumerable<TimetableTaskInfo>> GetTimetableTasks(int id, DateTime date, TimetableTaskRequest request);

        Task<TimetableTemplateResult> GetTimetableTemplates(int id, TimetableTemplatesRequest request);

        Task<TimetableStatResult> GetTimetablesStat(DateTime month, TimetablesStatsRequest request);

        Task RestartTimetable(int id, DateTime runDate);
    }
}
