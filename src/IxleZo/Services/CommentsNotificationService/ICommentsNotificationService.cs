/*
 * Declares a comment alert channel: AddNewCommentEvent takes a Comment and NewCommentEvent hands a
 * Comment to subscribers.
 */
using CerebellumRestLib.WS.Models;
using System;
using System.Collections.Concurrent;

namespace IxleZo.Services.CommentsNotificationService
{
    internal interface ICommentsNotificationService
    {
        void AddNewCommentEvent(Comment commentM);
        event EventHandler<Comment> NewCommentEvent;
    }
}
