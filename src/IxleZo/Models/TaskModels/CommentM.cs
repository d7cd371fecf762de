/*
 * Wraps a comment entity for display, exposing its fields read-only and deriving cleaned text, a
 * local date and the names and brushes of the status change it records. Each read of a brush looks
 * up the stage colour through the injected dictionaries service. Each read of Parent builds a new
 * wrapper for the parent comment and passes on this wrapper's current-user flag.
 */
using Avalonia.Media;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Services.DictionariesService;
using IxleZo.Tools;
using IxleZo.ViewModels;

namespace IxleZo.Models.TaskModels;

internal class CommentM : ViewModelBase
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

    public int Id
    {
        get => _comment.Id;
    }

    public int ChatId
    {
        get => _comment.ChatId;
    }

    public int MessageId
    {
        get => _comment.ChatMessageNumber;
    }

    public string? CommentText
    {
        get
        {
            // Comment and update text are joined before cleanup. List and bold tags are removed
            // first, so each closing list item becomes a line break before the remaining HTML is
            // stripped.
            string _comment_str = (_comment.CommentText + _comment.UpdateText).Trim();
            _comment_str = _comment_str
                .Replace("<ul>", "")
                .Replace("</ul>", "")
                .Replace("</li>", "\n")
                .Replace("<b>", "")
                .Replace("</b>", "");
            _comment_str = StrConverters.StripHTML(_comment_str).TrimEnd('\n');

            // When the comment records a new status, every line containing that status name is
            // dropped, e.g. "Done\nStatus: Closed" with new status "Closed" becomes "Done".
            if (_comment?.Diff?.NewAssignedStatus?.Name != null)
            {
                var buff = _comment_str.Split('\n');
                _comment_str = string.Join("\n", buff.Where(w => !w.Contains(NewAssignedStatusName!))).TrimEnd('\n');
            }

            // Text that is empty or only whitespace after cleanup yields null rather than an empty
            // string.
            return !string.IsNullOrWhiteSpace(_comment_str) ? _comment_str : default;
        }
    }

    /// <summary>
    /// Drops the time of day from the local date so comments compare by calendar day.
    /// </summary>
    public DateTime SortDate => Date.Date;

    public DateTime Date => _comment.Date.ToLocalTime();

    public string? FIO => _comment.Fio;

    public string? UpdateText => _comment.UpdateText;

    public int UserId => _comment.UserId;

    public int Type => _comment.Type;

    public FileEntry[]? FilesAdded => _comment?.Diff?.FilesAdded;

    public FileEntry[]? FilesDeleted => _comment?.Diff?.FilesDeleted;

    public string? OldAssignedStatusName => _comment?.Diff?.OldAssignedStatus?.Name;

    /// <summary>
    /// If no stage has this Id, the brush falls back to red at full opacity.
    /// </summary>
    public SolidColorBrush? OldAssignedStatusBrush => _comment?.Diff?.OldAssignedStatus == null
        ? null
        : new(_modelDictionariesProvider.GetStages().FirstOrDefault(x => x.Id == _comment.Diff.OldAssignedStatus.Id)?.Color ?? Colors.Red, 1);

    public string? NewAssignedStatusName => _comment?.Diff?.NewAssignedStatus?.Name;

    public SolidColorBrush? NewAssignedStatusBrush => _comment?.Diff?.NewAssignedStatus == null
        ? null
        : new(_modelDictionariesProvider.GetStages().FirstOrDefault(x => x.Id == _comment.Diff.NewAssignedStatus.Id)?.Color ?? Colors.Red, 1);

    public CommentM? Parent => _comment?.ParentComment == null
        ? null
        : new((_comment?.ParentComment)!, _modelDictionariesProvider, CurrentUserComment);

    public bool CurrentUserComment => _currentUserComment;
}
