/*
 * Presents a task comment for display: plain text, local date, author, added and deleted files,
 * and the old and new stage with colors looked up in the stage dictionary. Every property is
 * computed from the wrapped comment each time it is read, so nothing is cached.
 */
using System;
using System.Drawing;
using System.Linq;
using CerebellumRestLib.Helpers;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Files;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Services.AppDictionariesService;

namespace DesktopCoreLib.Models.Comments
{
    public class CommentM
    {
        private readonly Comment _comment;
        private readonly bool _currentUserComment;
        private readonly IAppDictionariesService _modelDictionariesProvider;

        public CommentM(Comment comment, IAppDictionariesService modelDictionariesProvider, bool currentUserComment = false)
        {
            _comment = comment;
            _currentUserComment = currentUserComment;
            _modelDictionariesProvider = modelDictionariesProvider;
        }

        public int Id => _comment.Id;

        public int ChatId => _comment.ChatId;
        
        public int MessageId => _comment.ChatMessageNumber;

        public string CommentText
        {
            get
            {
                // The comment text and update text are joined, list and bold tags are removed and
                // each closing list item becomes a line break, then the remaining markup is
                // stripped and trailing breaks are trimmed.
                string commentText =
                    (_comment.CommentText + _comment.UpdateText).Trim();
                commentText = commentText
                    .Replace("<ul>", "")
                    .Replace("</ul>", "")
                    .Replace("</li>", "\n")
                    .Replace("<b>", "")
                    .Replace("</b>", "");
                commentText = StrConverters.StripHTML(commentText).TrimEnd('\n');

                // When the comment records a new stage, every line containing that stage name is
                // dropped, e.g. 'Stage: Done\nChecked' with new stage 'Done' leaves 'Checked';
                // text that ends up blank is returned as null.
                if (_comment?.Diff?.NewStatus?.Name != null)
                {
                    var replaceStrings = commentText.Split('\n');
                    commentText = string.Join("\n", replaceStrings.Where(w => !w.Contains(NewAssignedStatusName))).TrimEnd('\n');
                }

                return string.IsNullOrWhiteSpace(commentText) ? null : commentText;
            }
        }

        /// <summary>
        /// The local calendar day without its time, for grouping comments by date.
        /// </summary>
        public DateTime SortDate => Date.Date;

        public DateTime Date => _comment.Date.ToLocalTime();

        public string FIO => _comment.Fio;

        public string UpdateText => _comment.UpdateText;

        public int UserId => _comment.UserId;

        public int Type => _comment.Type;

        public FileEntry[] FilesAdded => _comment?.Diff?.FilesAdded;

        public FileEntry[] FilesDeleted => _comment?.Diff?.FilesDeleted;

        public string OldAssignedStatusName => _comment?.Diff?.OldStatus?.Name;

        /// <summary>
        /// Null when the diff has no old stage or when no stage in the dictionary has its id,
        /// otherwise that stage's color; GetStages is called on every read.
        /// </summary>
        public Color? OldAssignedStatusBrush => _comment?.Diff?.OldStatus == null
            ? (Color?)null
            : _modelDictionariesProvider.GetStages()
                .FirstOrDefault(x => x.Id == _comment.Diff.OldStatus.Id)?.Color;

        public string NewAssignedStatusName => _comment?.Diff?.NewStatus?.Name;

        public Color? NewAssignedStatusBrush => _comment?.Diff?.NewStatus == null
            ? (Color?)null
            : _modelDictionariesProvider.GetStages()
                .FirstOrDefault(x => x.Id == _comment.Diff.NewStatus.Id)?.Color;

        /// <summary>
        /// Builds a new wrapper on each read and passes this comment's CurrentUserComment flag on
        /// to the parent.
        /// </summary>
        public CommentM Parent => _comment?.ParentComment == null
            ? null
            : new CommentM(_comment?.ParentComment, _modelDictionariesProvider, CurrentUserComment);

        public bool CurrentUserComment => _currentUserComment;
    }
}
