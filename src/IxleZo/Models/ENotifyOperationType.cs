/*
 * Names the operations a notification can report: an edit, an attached file, a zone entry or exit,
 * or a comment.
 */
namespace IxleZo.Models
{
    internal enum ENotifyOperationType
    {
        Edit,
        AttachFile,
        ZoneInOut,
        Comment
    }
}
