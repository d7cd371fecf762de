// Stand-in for CerebellumRestLib's services other than tasks and timetables: dictionaries, users,
// organisations, clusters, contracts, configuration, files, chats and user locations, all answered
// from the local store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CerebellumRestLib.Helpers;
using WebException = CerebellumRestLib.Helpers.WebException;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.UserLocation;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;
using Newtonsoft.Json.Linq;

namespace CerebellumRestLib.Queries.Services
{
    public class DictionariesService : IDictionariesService
    {
        private static LocalStore Store => LocalStore.Instance;

        public Task<CountableList<CustomField>> GetCustomFields() =>
            Task.FromResult(Countable(Store.List<CustomField>(StoreSections.CustomFields).Where(f => f.Id >= 0).ToList()));

        public Task<CountableList<CustomField>> GetFields() => Task.FromResult(Countable(Store.List<CustomField>(StoreSections.CustomFields)));

        public Task<CountableList<Status>> GetStatuses() => Task.FromResult(Countable(Store.List<Status>(StoreSections.Statuses)));

        public Task<CountableList<Priority>> GetPriorities() => Task.FromResult(Countable(Store.List<Priority>(StoreSections.Priorities)));

        public Task<List<WorkTypeGroup>> GetWorkTypeGroups(bool withTypes)
        {
            var types = Store.List<WorkType>(StoreSections.WorkTypes);
            var groups = Store.List<WorkTypeGroup>(StoreSections.WorkTypeGroups);
            foreach (var group in groups)
                group.Types = withTypes ? types.Where(t => t.GroupId == group.Id).ToList() : new List<WorkType>();
            return Task.FromResult(groups);
        }

        public Task<CountableList<WorkType>> GetWorkTypesCompressed(bool all, bool withDeleted = false) =>
            Task.FromResult(Countable(Store.List<WorkType>(StoreSections.WorkTypes)));

        internal static CountableList<T> Countable<T>(List<T> list) => new(list, list.Count);
    }

    public class UsersService : IUsersService
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public UsersService(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        private static LocalStore Store => LocalStore.Instance;

        public Task<CurrentUserInfo> GetCurrentUser()
        {
            var id = _currentUserProvider.GetCurrentUser()?.Id;
            var user = Store.List<StoredUser>(StoreSections.Users).FirstOrDefault(u => u.Id == id)
                       ?? throw new WebException(HttpStatusCode.Unauthorized, "Пользователь не найден");
            var clusters = Store.List<Cluster>(StoreSections.Clusters);
            return Task.FromResult(new CurrentUserInfo
            {
                Id = user.Id,
                Fio = user.Fio,
                Login = user.Login,
                RoleId = (int)user.Role,
                DepartmentId = user.DepartmentId,
                DefaultAssignedOrganizationId = user.DefaultAssignedOrganizationId,
                AvailableClusters = clusters.Where(c => user.ClusterIds.Contains(c.Id)).ToList(),
                Tags = user.Tags,
                UserType = user.UserType,
                WorkgroupIds = user.WorkgroupIds,
            });
        }

        public Task<List<DepUser>> GetDepUsers() =>
            Task.FromResult(Store.List<StoredUser>(StoreSections.Users).Select(ToDepUser).ToList());

        public Task<IEnumerable<UserRoleInfo>> GetRoles() => Task.FromResult<IEnumerable<UserRoleInfo>>(Store.List<UserRoleInfo>(StoreSections.Roles));

        public Task<List<Tag>> GetTagsList(int pageOffset, int limit) =>
            Task.FromResult(Store.List<Tag>(StoreSections.Tags).Skip(Math.Max(pageOffset - 1, 0) * limit).Take(limit).ToList());

        public Task<List<UserType>> GetUserTypes(int pageOffset, int limit) =>
            Task.FromResult(Store.List<UserType>(StoreSections.UserTypes).Skip(Math.Max(pageOffset - 1, 0) * limit).Take(limit).ToList());

        public Task<DepUser> EditUser(int userId, UserEdit edit)
        {
            var user = Store.Update<List<StoredUser>, StoredUser>(StoreSections.Users, users =>
            {
                var u = users.FirstOrDefault(x => x.Id == userId) ?? throw new WebException(HttpStatusCode.NotFound, "Пользователь не найден");
                if (edit.Fio != null) u.Fio = edit.Fio;
                u.UserInfo ??= new UserInfo();
                if (edit.Email != null) u.UserInfo.Email = edit.Email;
                if (edit.Phone != null) u.UserInfo.Phone = edit.Phone;
                if (edit.Password != null) u.Password = edit.Password;
                if (edit.UserType != null) u.UserType = edit.UserType;
                if (edit.AvatarFileName != null)
                {
                    u.AvatarFile = edit.AvatarFileName;
                    u.AvatarUpdateDate = DateTime.Now.GetUnixTime();
                }

                if (edit.UserTags != null)
                {
                    u.Tags.RemoveAll(t => edit.UserTags.Remove.Any(r => r.Id == t.Id));
                    u.Tags.AddRange(edit.UserTags.Add.Where(a => u.Tags.All(t => t.Id != a.Id)));
                }

                return u;
            }, u => new StoreChangedEventArgs(StoreSections.Users, StoreChangeKinds.Update, u.Id, userId, u));
            return Task.FromResult(ToDepUser(user));
        }

        public Task DeleteAvatar(int userId)
        {
            Store.Update<List<StoredUser>, StoredUser>(StoreSections.Users, users =>
            {
                var u = users.First(x => x.Id == userId);
                u.AvatarFile = null;
                u.AvatarUpdateDate = null;
                return u;
            }, u => new StoreChangedEventArgs(StoreSections.Users, StoreChangeKinds.Update, u.Id, userId, u));
            return Task.CompletedTask;
        }

        public Task<Stream> GetUserAvatarCrop(int userId, int width, int height)
        {
            var user = Store.List<StoredUser>(StoreSections.Users).FirstOrDefault(u => u.Id == userId);
            if (user?.AvatarFile == null)
                throw new WebException(HttpStatusCode.NotFound, "Нет аватара");
            return Task.FromResult<Stream>(File.OpenRead(Store.StoredFilePath(FilesLoaderService.AvatarFolder, user.AvatarFile)));
        }

        private static DepUser ToDepUser(StoredUser u) => new()
        {
            Id = u.Id,
            Login = u.Login,
            Fio = u.Fio,
            DepartmentId = u.DepartmentId,
            RoleId = (int)u.Role,
            Tracking = u.Tracking,
            OrganizationIds = u.OrganizationIds,
            WorkgroupIds = u.WorkgroupIds,
            Tags = u.Tags,
            UserType = u.UserType,
            UserInfo = u.UserInfo,
            AvatarUpdateDate = u.AvatarUpdateDate,
        };
    }

    public class OrganizationsService : IOrganizationsService
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public OrganizationsService(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        public Task<List<Organization>> GetOrganizations(bool childOrg)
        {
            var clusterId = _currentUserProvider.GetRequestHandler()?.GetCurrentClusterId();
            var orgs = LocalStore.Instance.List<Organization>(StoreSections.Organizations)
                .Where(o => clusterId == null || o.ClusterId == null || o.ClusterId == clusterId)
                .Where(o => childOrg || o.ParentId == null)
                .ToList();
            return Task.FromResult(orgs);
        }
    }

    public class ClustersService : IClustersService
    {
        public Task<IEnumerable<Cluster>> GetClusters(ClusterListRequest request) =>
            Task.FromResult<IEnumerable<Cluster>>(LocalStore.Instance.List<Cluster>(StoreSections.Clusters).Take(request?.Limit ?? 100).ToList());
    }

    public class ContractsService : IContractsService
    {
        public Task<ItemsList<Contract>> GetСontracts(ContractListRequest request)
        {
            var contracts = LocalStore.Instance.List<Contract>(StoreSections.Contracts);
            return Task.FromResult(new ItemsList<Contract> { Count = contracts.Count, Items = contracts.Take(request?.Limit ?? 100).ToList() });
        }
    }

    public class ConfigurationService : IConfigurationService
    {
        public Task<Configuration> GetConfiguration() => Task.FromResult(LocalStore.Instance.Get<Configuration>(StoreSections.Configuration));

        public Task<JObject> GetAllConfiguration() => Task.FromResult(LocalStore.Instance.Get<JObject>(StoreSections.Configuration));

        public Task<JavaOptionsConfiguration> GetJavaOptionConfiguration() =>
            Task.FromResult(LocalStore.Instance.Get<JavaOptionsConfiguration>(StoreSections.JavaOptions));

        public Task<ItemsList<ServiceObjects>> GetServiceObjectsConfigurations(MappingListRequest request)
        {
            var items = LocalStore.Instance.List<ServiceObjects>(StoreSections.ServiceObjects);
            return Task.FromResult(new ItemsList<ServiceObjects> { Count = items.Count, Items = items.Take(request?.Limit ?? 100).ToList() });
        }
    }

    public class ChatsService : IChatsService
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public ChatsService(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        /// <summary>Marks the messages of a task's chat up to the given number as read by the signed-in user.</summary>
        public Task ReadMessage(int chatId, int messageId)
        {
            var userId = _currentUserProvider.GetCurrentUser()?.Id ?? 0;
            LocalStore.Instance.Update<List<StoredReadMessage>, StoredReadMessage>(StoreSections.ReadMessages, read =>
            {
                var mark = read.FirstOrDefault(m => m.UserId == userId && m.ChatId == chatId);
                if (mark == null)
                    read.Add(mark = new StoredReadMessage { UserId = userId, ChatId = chatId });
                mark.MessageId = Math.Max(mark.MessageId, messageId);
                return mark;
            });
            return Task.CompletedTask;
        }
    }

    public class UsersLocationService : IUsersLocationService
    {
        public Task<UserTrackPoint[]> GetUserTrack(int userId, DateTimeOffset start, DateTimeOffset end) =>
            Task.FromResult(LocalStore.Instance.List<StoredTrackPoint>(StoreSections.UserTracks)
                .Where(p => p.UserId == userId && p.Point.Date >= start.ToUnixTimeSeconds() && p.Point.Date <= end.ToUnixTimeSeconds())
                .Select(p => p.Point)
                .OrderBy(p => p.Date)
                .ToArray());
    }

    public class FilesLoaderService : IFilesLoaderService
    {
        internal const string AvatarFolder = "avatars";

        public Task<string> UploadFiles(LocalFileModel file) =>
            Task.FromResult(LocalStore.Instance.StoreFile(file.FileInfo.FullName, AvatarFolder));
    }

    /// <summary>Task files: uploads are copied into the store's file folder and listed back from it.</summary>
    public class AttachmentsService : IAttachmentsService
    {
        private readonly ICurrentUserProvider _currentUserProvider;

        public AttachmentsService(ICurrentUserProvider currentUserProvider) => _currentUserProvider = currentUserProvider;

        private static LocalStore Store => LocalStore.Instance;

        private int UserId => _currentUserProvider.GetCurrentUser()?.Id ?? 0;

        /// <summary>Folder (under department_files) in which files of a kind are served, as the client asks for them.</summary>
        public static string TypeFolder(FileType type) => type switch
        {
            FileType.Photo or FileType.Image or FileType.PHOTO or FileType.IMAGE or FileType.photo => "photos",
            FileType.Video or FileType.VideoTrack or FileType.VIDEO or FileType.video => "video",
            FileType.Audio or FileType.Sound or FileType.Record or FileType.Voice or FileType.AUDIO or FileType.SOUND or FileType.audio => "sounds",
            _ => "dif_files",
        };

        /// <summary>The kind a file is stored as: one of Photo, Video, Audio and File (the other spellings mean the same).</summary>
        public static FileType Canonical(FileType type) => TypeFolder(type) switch
        {
            "photos" => FileType.Photo,
            "video" => FileType.Video,
            "sounds" => FileType.Audio,
            _ => FileType.File,
        };

        public Task<List<FileEntry>> GetFiles(int taskId, FileType fileType) =>
            Task.FromResult(Store.List<StoredFile>(StoreSections.Files)
                .Where(f => f.TaskId == taskId && TypeFolder(f.Entry.FileType) == TypeFolder(fileType))
                .Select(f => f.Entry).OrderBy(f => f.Num).ToList());

        public async Task<IEnumerable<Attachment>> UploadFiles(FileModel[] files, ProgressDelegate progress, CancellationToken cancellationToken)
        {
            var result = new List<Attachment>();
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var size = file.FileInfo.Length;
                var name = Store.StoreFile(file.FileInfo.FullName, Path.Combine("department_files", TypeFolder(file.FileType)));
                progress?.Invoke(size, size, size);
                var id = Store.NextId("file");
                var entry = new FileEntry
                {
                    Id = id,
                    Name = file.FileInfo.Name,
                    FileName = name,
                    FileType = Canonical(file.FileType),
                    Size = size,
                    Author = file.Author,
                    Origin = file.Origin,
                    Attachment = file.AttachmentInfo,
                    CreateDate = file.CreateDate ?? DateTime.Now.GetUnixTime(),
                    Description = file.AttachmentInfo,
                    Link = $"department_files/{TypeFolder(file.FileType)}/{name}",
                    Sticker = file.StickerId.HasValue ? new Sticker { Id = file.StickerId.Value } : null,
                };
                Store.Update<List<StoredFile>, StoredFile>(StoreSections.Files, stored =>
                {
                    var f = new StoredFile { TaskId = 0, StoredName = name, Entry = entry };
                    stored.Add(f);
                    return f;
                });
                result.Add(new Attachment { Id = id, FileType = entry.FileType, Name = entry.Name, FileName = name, Size = size });
            }

            return await Task.FromResult(result);
        }

        public Task AssignAttachments(int taskId, List<Attachment> attachments)
        {
            var ids = attachments.Where(a => a != null).Select(a => a.Id).ToHashSet();
            var added = Store.Update<List<StoredFile>, List<FileEntry>>(StoreSections.Files, stored =>
            {
                var num = stored.Where(f => f.TaskId == taskId).Select(f => f.Entry.Num).DefaultIfEmpty(0).Max();
                var files = stored.Where(f => ids.Contains(f.Entry.Id)).ToList();
                foreach (var f in files)
                {
                    f.TaskId = taskId;
                    f.Entry.Num = ++num;
                }

                return files.Select(f => f.Entry).ToList();
            });
            AddFilesComment(taskId, added, new List<FileEntry>());
            return Task.CompletedTask;
        }

        public Task RemoveFile(int taskId, int fileId, FileType fileType)
        {
            var removed = Store.Update<List<StoredFile>, StoredFile>(StoreSections.Files, stored =>
            {
                var f = stored.FirstOrDefault(x => x.TaskId == taskId && x.Entry.Id == fileId)
                        ?? throw new WebException(HttpStatusCode.NotFound, "Файл не найден");
                stored.Remove(f);
                return f;
            });
            var path = Store.StoredFilePath(Path.Combine("department_files", TypeFolder(removed.Entry.FileType)), removed.StoredName);
            if (File.Exists(path))
                File.Delete(path);
            AddFilesComment(taskId, new List<FileEntry>(), new List<FileEntry> { removed.Entry });
            return Task.CompletedTask;
        }

        public Task<IEnumerable<StickerInfo>> GetStickers() => Task.FromResult<IEnumerable<StickerInfo>>(Store.List<StickerInfo>(StoreSections.Stickers));

        public Task AssignStickers(int taskId, List<AssignedSticker> stickers)
        {
            Store.Update<List<StoredFile>, int>(StoreSections.Files, stored =>
            {
                foreach (var f in stored.Where(x => x.TaskId == taskId))
                {
                    var s = stickers.FirstOrDefault(x => x.FileId == f.Entry.Id);
                    f.Entry.Sticker = s == null ? null : new Sticker { Id = s.StickerId, Title = StickerTitle(s.StickerId) };
                }

                return taskId;
            });
            return Task.CompletedTask;
        }

        public Task SetSticker(FileType fileType, int fileId, int stickerId, CancellationToken cancellationToken = default, ProgressDelegate progress = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Store.Update<List<StoredFile>, int>(StoreSections.Files, stored =>
            {
                var f = stored.FirstOrDefault(x => x.Entry.Id == fileId) ?? throw new WebException(HttpStatusCode.NotFound, "Файл не найден");
                f.Entry.Sticker = stickerId > 0 ? new Sticker { Id = stickerId, Title = StickerTitle(stickerId) } : null;
                return fileId;
            });
            progress?.Invoke(1, 1, 1);
            return Task.CompletedTask;
        }

        private static string StickerTitle(int id) => Store.List<StickerInfo>(StoreSections.Stickers).FirstOrDefault(s => s.Id == id)?.Title;

        /// <summary>A change of files is written into the task's history as a comment, as the server does.</summary>
        private void AddFilesComment(int taskId, List<FileEntry> added, List<FileEntry> deleted)
        {
            if (added.Count == 0 && deleted.Count == 0)
                return;
            TasksServiceV2.AddHistory(taskId, _currentUserProvider.GetCurrentUser(), 2, null,
                string.Join(", ", added.Select(f => "+ " + f.Name).Concat(deleted.Select(f => "- " + f.Name))), null,
                new CommentDiff { FilesAdded = added.ToArray(), FilesDeleted = deleted.ToArray() });
        }
    }
}
