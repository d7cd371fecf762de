/*
 * Logs each comment handed to AddNewCommentEvent and then passes it on to NewCommentEvent
 * subscribers.
 */
using System;
using Microsoft.Extensions.Logging;
using Comment = CerebellumRestLib.WS.Models.Comment;

namespace DesktopCoreLib.Services.CommentsNotificationService
{
    public class CommentsNotificationService : ICommentsNotificationService
    {

        private readonly ILogger<CommentsNotificationService> _logger;

        public CommentsNotificationService(ILogger<CommentsNotificationService> logger)
        {
            _logger = logger;
        }

        public event EventHandler<Comment> NewCommentEvent;

        /// <summary>
        /// Handlers run synchronously on the caller's thread, with this service as the sender. With
        /// no subscribers the comment is only logged, and a null comment throws in the log line
        /// before any handler runs.
        /// </summary>
        public void AddNewCommentEvent(Comment commentM)
        {
            _logger.LogDebug($"AddNewCommentEvent: {commentM.Fio} {commentM.TaskId} {commentM.CommentText ?? commentM.UpdateText}");
            this.NewCommentEvent?.Invoke(this, commentM);
        }
    }
}
