/*
 * Relays incoming comments to NewCommentEvent subscribers, first logging the author, task id and
 * comment text, or the update text when there is none. With no subscribers, the comment is only
 * logged.
 */
using CerebellumRestLib.WS.Models;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.CommentsNotificationService;

internal class CommentsNotificationService : ICommentsNotificationService
{
    private readonly ILogger<CommentsNotificationService> _logger;

    public CommentsNotificationService(ILogger<CommentsNotificationService> logger)
    {
        _logger = logger;
    }

    public event EventHandler<Comment>? NewCommentEvent;

    public void AddNewCommentEvent(Comment commentM)
    {
        _logger.LogDebug($"AddNewCommentEvent: {commentM.Fio} {commentM.TaskId} {(commentM.CommentText ?? commentM.UpdateText)}");

        NewCommentEvent?.Invoke(this, commentM);
    }
}
