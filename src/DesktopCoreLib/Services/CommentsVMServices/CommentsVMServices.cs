/*
 * Turns task comments from the task service into CommentM view models and fetches comment
 * attachments into the local task file cache. Each CommentM is flagged by comparing its author id
 * with the current user's id at the time of the call. Comments that arrive as WS models are first
 * converted into the REST Comment shape by ConvertWsComment, so both overloads build CommentM the
 * same way. DownloadCommentFile returns the file model, backed by an open cached stream, together
 * with the task's coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.Comments;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using Microsoft.Extensions.Logging;
using Comment = CerebellumRestLib.Models.JSON.Entities.Comment;
using FileEntry = CerebellumRestLib.Models.JSON.Entities.FileEntry;

namespace DesktopCoreLib.Services.CommentsVMServices
{
    public class CommentsVMServices : ICommentsVMServices
    {
        private readonly ILogger<CommentsVMServices> _logger;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ITasksServiceV2 _taskService;
        private readonly ICerebellumConfigurationProvider _cerebellumConfigurationProvider;
        private readonly ITaskFileCacheService _taskFileCacheService;
        private readonly IFileMFabric _fileMFabric;
        private readonly ICurrentUserProvider _currentUserProvider;

        public CommentsVMServices(
        ILogger<CommentsVMServices> logger,
        IAppDictionariesService modelDictionariesProvider,
        ITasksServiceV2 taskService,
        ICurrentUserProvider currentUserProvider,
        ICerebellumConfigurationProvider cerebellumConfigurationProvider,
        ITaskFileCacheService taskFileCacheService,
        IFileMFabric fileMFabric
        )
        {
            _logger = logger;
            _modelDictionariesProvider = modelDictionariesProvider;
            _taskService = taskService;
            _cerebellumConfigurationProvider = cerebellumConfigurationProvider;
            _taskFileCacheService = taskFileCacheService;
            _fileMFabric = fileMFabric;
            _currentUserProvider = currentUserProvider;
        }

        /// <summary>
        /// Replaces the list contents by paging through the comments 100 at a time. Because count
        /// starts at -1, the first page always loads, and the loop stops after a page shorter than
        /// 100. For example, 230 comments load as 100, 100 and 30 over pages 1 to 3, while exactly
        /// 200 comments need a third request that comes back empty.
        /// </summary>
        public async Task LoadComments(IList<CommentM> commentsList, int taskId)
        {
            try
            {
                commentsList.Clear();
                int count = -1;
                int page = 1;

                var currentUserId = _currentUserProvider.GetCurrentUser().Id;

                while (count == 100 || count == -1)
                {
                    var comments = await _taskService.GetTaskCommentsList(taskId, page, 100);
                    foreach (var comment in comments)
                    {
                        commentsList.Add(new CommentM(comment, _modelDictionariesProvider, comment.UserId == currentUserId));
                    }

                    count = comments.Count();
                    page++;
                }

            }
            catch (Exception e)
            {
                // Errors are only logged: the list keeps the pages added before the failure, and
                // the caller is not told.
                _logger.LogError(e, "Error in LoadComments");
            }
        }

        public CommentM GetCommentM(CerebellumRestLib.WS.Models.Comment comment)
        {
            var currentUserId = _currentUserProvider.GetCurrentUser().Id;

            return new CommentM(ConvertWsComment(comment), _modelDictionariesProvider,
                comment.UserId == currentUserId);
        }
        public CommentM GetCommentM(Comment comment)
        {
            var currentUserId = _currentUserProvider.GetCurrentUser().Id;

            return new CommentM(comment, _modelDictionariesProvider, comment.UserId == currentUserId);
        }

        /// <summary>
        /// The returned file model holds an open FileStream in File, which the caller must dispose.
        /// The location comes from the task, not the file, and is null when the task has no
        /// geolocation. A download failure or an unsupported file type propagates as an exception.
        /// </summary>
        public async Task<(IFileM file, LocationPoint location)> DownloadCommentFile(FileEntry fileEntry, IEnumerable<FileGroupM> fileGroups, ITaskM taskM)
        {
            _cerebellumConfigurationProvider.GetCerebellumConfigSynchronously();

            var file = _fileMFabric.CreateFileM(fileEntry, fileGroups, taskM);

            var fileStream = await _taskFileCacheService.GetTaskFileStream(new TaskFileInfoM
            {
                Id = fileEntry.Id,
                FileType = file.Type,
                SystemName = file.RemoteFileName
            }, null, null);

            file.FilePath = fileStream.Name;
            file.File = fileStream;

            (file as IPhotoFileM)?.CalculateDistance();

            LocationPoint fileGeoLocation = null;

            if (taskM.HasGeolocation)
            {
                // HasGeolocation guards the .Value reads on the nullable Latitude and Longitude.
                fileGeoLocation = new LocationPoint(taskM.Latitude.Value, taskM.Longitude.Value);
            }

            return (file, fileGeoLocation);
        }

        /// <summary>
        /// Recurses through Parent, so a reply chain becomes nested ParentComment objects, and the
        /// first null parent ends the recursion. TaskId is carried over as NewsId.
        /// </summary>
        private Comment ConvertWsComment(CerebellumRestLib.WS.Models.Comment eventComment)
        {
            if (eventComment == null) return null;

            return new Comment()
            {
                ChatId = eventComment.ChatId,
                ChatMessageNumber = eventComment.ChatMessageNumber,
                CommentText = eventComment.CommentText,
                Date = eventComment.Date,
                Fio = eventComment.Fio,
                Id = eventComment.Id,
                NewsId = eventComment.TaskId,
                ParentComment = ConvertWsComment(eventComment.Parent),
                Type = eventComment.Type,
                UpdateText = eventComment.UpdateText,
                UserId = eventComment.UserId
            };
        }

    }
}
