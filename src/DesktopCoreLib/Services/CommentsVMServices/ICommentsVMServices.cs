/*
 * Builds comment view models for a task. It loads comments into a list the caller supplies,
 * converts either of two Comment types into CommentM, and downloads a comment's file along with a
 * location.
 */
using System.Collections.Generic;
using DesktopCoreLib.Models.Comments;
using System.Threading.Tasks;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.Geo;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.TaskModels;

namespace DesktopCoreLib.Services.CommentsVMServices
{
    public interface ICommentsVMServices
    {
        /// <summary>
        /// Returns only a Task; results go into the commentsList the caller passes in.
        /// </summary>
        Task LoadComments(IList<CommentM> commentsList, int taskId);

        CommentM GetCommentM(CerebellumRestLib.WS.Models.Comment comment);

        CommentM GetCommentM(CerebellumRestLib.Models.JSON.Entities.Comment comment);

        /// <summary>
        /// Yields a tuple of the file and a LocationPoint.
        /// </summary>
        Task<(IFileM file, LocationPoint location)> DownloadCommentFile(FileEntry fileEntry, IEnumerable<FileGroupM> fileGroups, ITaskM taskM);
    }
}
