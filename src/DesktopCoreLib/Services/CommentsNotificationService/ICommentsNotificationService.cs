/*
 * Producers push a Comment in through AddNewCommentEvent, and subscribers receive it through
 * NewCommentEvent.
 */
using System;
using CerebellumRestLib.WS.Models;

namespace DesktopCoreLib.Services.CommentsNotificationService
{
    public interface ICommentsNotificationService
    {
        void AddNewCommentEvent(Comment commentM);

        event EventHandler<Comment> NewCommentEvent;
    }
}
