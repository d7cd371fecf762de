/*
 * Manages the comment thread of one task: it loads the task's comments page by page, keeps them
 * current from live notifications, and lets the user add, reply to, copy and open files attached
 * to comments. All comments live in one master list, and FillViewList rebuilds a second, sorted
 * and optionally filtered list from it for display. Load must be called before the commands are
 * used, because it supplies the window owner and progress bar that opening files and error dialogs
 * depend on. Load also subscribes to new-comment notifications, and Dispose removes that
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Models.TaskModels;
using IxleZo.Services.DialogOpenService;
using Microsoft.Extensions.DependencyInjection;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.ViewModels;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.Models.Comments;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using IxleZo.Services.ClipboardService;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.CommentsNotificationService;
using DesktopCoreLib.Services.CommentsVMServices;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Comment = CerebellumRestLib.Models.JSON.Entities.Comment;

namespace IxleZo.TaskEdit.ViewModels;

/// <summary>
/// ViewModel для окна комментариев к заявке (ЭПН)
/// </summary>
internal class CommentsVM : ViewModelBase, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ITasksServiceV2 _taskService;
    private readonly TaskM _taskM;
    private readonly ILogger<CommentsVM> _logger;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ILocalizationService _ls;
    private readonly IProcessService _processService;
    private readonly IFileService _fileService;
    private readonly IChatsService _chatsService;
    private readonly IClipboardService _clipboardService;
    private readonly ITaskFileCacheService _taskFileCacheService;
    private readonly ICommentsNotificationService _commentsNotificationService;
    private readonly ICerebellumConfigurationProvider _cerebellumConfigurationProvider;
    private readonly ICommentsVMServices _commentsVMServices;
    /// <summary>
    /// Read once in the constructor; LoadComments compares each comment's author with it to mark
    /// the current user's own comments.
    /// </summary>
    private readonly int _currentUserId;

    /// <summary>
    /// Master list of every comment known for the task, from the initial load, live notifications
    /// and the user's own additions.
    /// </summary>
    private readonly ObservableCollection<CommentM> _commentsList;
    /// <summary>
    /// Display list rebuilt by FillViewList from the master list, ordered by Id and filtered when
    /// the user filter is on.
    /// </summary>
    private readonly ObservableCollection<CommentM> _comments;
    private string _addCommentText;
    private bool _filterByUserIsChecked;
    private CommentM _selectComment;
    /// <summary>
    /// Last comment reported to the chat service as read; ReadMessages compares against it so the
    /// same comment is not reported twice.
    /// </summary>
    private CommentM _lastReadedCommment;
    /// <summary>
    /// Assigned only in Load; OpenFile and the error dialogs dereference it, so they need Load to
    /// have run first.
    /// </summary>
    private IWindowOwner _windowOwner;
    private IProgressBarService _progressBarService;
    private Action<CommentsVM> _commentsLoaded;
    private ReactiveCommand<ScrollViewer, Unit> _addCommentCmd;
    private ICommand _selectCommentCmd;
    private ICommand _clearSelectCommentCmd;
    private ICommand _copyCommentCmd;
    private ReactiveCommand<FileEntry, Unit> _openFile;

    public CommentsVM(TaskM taskM, IServiceProvider serviceProvider)
    {
        _taskM = taskM;
        _serviceProvider = serviceProvider;
        _logger = _serviceProvider.GetRequiredService<ILogger<CommentsVM>>();
        HasChange = false;
        _dialogOpenService = _serviceProvider.GetRequiredService<IDialogOpenService>();
        _modelDictionariesProvider = _serviceProvider.GetRequiredService<IAppDictionariesService>();
        _ls = _serviceProvider.GetRequiredService<ILocalizationService>();
        _processService = _serviceProvider.GetRequiredService<IProcessService>();
        _fileService = _serviceProvider.GetRequiredService<IFileService>();
        _taskService = _serviceProvider.GetRequiredService<ITasksServiceV2>();
        _chatsService = _serviceProvider.GetRequiredService<IChatsService>();
        _clipboardService = _serviceProvider.GetRequiredService<IClipboardService>();
        _taskFileCacheService = _serviceProvider.GetRequiredService<ITaskFileCacheService>();
        _commentsNotificationService = _serviceProvider.GetRequiredService<ICommentsNotificationService>();
        var currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
        _currentUserId = currentUserProvider.GetCurrentUser().Id;
        _cerebellumConfigurationProvider = _serviceProvider.GetRequiredService<ICerebellumConfigurationProvider>();
        _commentsVMServices = _serviceProvider.GetRequiredService<ICommentsVMServices>();
        _commentsList = new ObservableCollection<CommentM>();
        _comments = new ObservableCollection<CommentM>();
    }

    public Action<CommentsVM> CommentsLoaded
    {
        get => _commentsLoaded;
        set => this.RaiseAndSetIfChanged(ref _commentsLoaded, value);
    }

    public bool HasChange { get; private set; }

    public ObservableCollection<CommentM> CommentsList => _commentsList;

    public string AddCommentText
    {
        get => _addCommentText;
        set => this.RaiseAndSetIfChanged(ref _addCommentText, value);
    }

    public ObservableCollection<CommentM> Comments => _comments;

    public bool FilterByUserIsChecked
    {
        get => _filterByUserIsChecked;
        set
        {
            // Every toggle of the filter rebuilds the display list at once, so the view never
            // shows a stale filter state.
            this.RaiseAndSetIfChanged(ref _filterByUserIsChecked, value);
            FillViewList();
        }
    }

    public CommentM SelectComment => _selectComment;

    /// <summary>
    /// The command can run only while the input text has at least one non-whitespace character, so
    /// blank input never reaches the service.
    /// </summary>
    public ICommand AddCommentCmd => _addCommentCmd
                                     ?? (_addCommentCmd = ReactiveCommand.CreateFromTask<ScrollViewer>(AddComment,
                                         this.WhenAny(x => x.AddCommentText, commentText =>
                                             !string.IsNullOrWhiteSpace(AddCommentText))));

    private async Task<Unit> AddComment(ScrollViewer arg)
    {
        // The text is cleared and HasChange set only after the inner AddComment succeeded, so
        // text that failed to be added is kept in the box.
        if (!await AddComment(AddCommentText))
            return Unit.Default;
        AddCommentText = string.Empty;
        HasChange = true;
        // The scroll viewer is optional; when it is null the view is simply not scrolled to the
        // new comment.
        arg?.ScrollToEnd();
        return Unit.Default;
    }

    public ICommand SelectCommentCmd => _selectCommentCmd
                                        ?? (_selectCommentCmd = ReactiveCommand.Create<CommentM>(Select));

    private void Select(CommentM obj)
    {
        // The selected comment's Id is sent as the reply target by the next AddComment, which
        // clears the selection after a successful add.
        _selectComment = obj;
        this.RaisePropertyChanged(nameof(SelectComment));
    }

    public ICommand ClearSelectCommentCmd => _clearSelectCommentCmd
                                             ?? (_clearSelectCommentCmd = ReactiveCommand.Create(ClearSelectComment));

    private void ClearSelectComment()
    {
        _selectComment = null;
        this.RaisePropertyChanged(nameof(SelectComment));
    }

    public ICommand CopyCommentCmd => _copyCommentCmd ??
                                      (_copyCommentCmd = ReactiveCommand.Create<CommentM>(CopyComment));

    private void CopyComment(CommentM comment)
    {
        // Produces the author name, a comma, the date and time in square brackets as
        // day.month.year hours:minutes, then a new line and the comment text.
        _clipboardService.SetText($"{comment.FIO},[{comment.Date:dd.MM.yyyy HH:mm}]{Environment.NewLine}{comment.CommentText}");
    }

    public ReactiveCommand<FileEntry, Unit> OpenFileCmd =>
        _openFile ?? (_openFile = ReactiveCommand.CreateFromTask<FileEntry>(OpenFile));

    private async Task OpenFile(FileEntry fileEntry)
    {
        // The progress entry is created before the try so that the finally block can always remove
        // it, whether the download succeeds or fails.
        var userTask = new UserTask(_progressBarService, _ls.Localize("ProgressUploadDownloadFileName", fileEntry.Name));
        try
        {
            _logger.LogDebug("Open file: {FileEntryId}", fileEntry.Id);
            _progressBarService.AddUserTask(userTask);

            // The file is resolved through the task file cache to a local path; both progress
            // callbacks are no-ops, so only the user task above shows activity.
            var localFileInfo = await _taskFileCacheService.GetTaskFilePath(new TaskFileInfoM
                                                                            {
                                                                                Id = fileEntry.Id,
                                                                                FileType = fileEntry.FileType,
                                                                                SystemName = fileEntry.FileName
                                                                            }
                                                                          , _ => { }, _ => { });

            // Videos are handed to the process service as a local file; every other type goes
            // through OpenPhoto, which shows only photos.
            switch (fileEntry.FileType)
            {
                case FileType.Video:
                    _processService.Start(localFileInfo);
                    return;
                default:
                    var fileGroups = _modelDictionariesProvider.GetFileGroups();
                    await OpenPhoto(fileEntry, fileGroups);
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in OpenFile");
            await _dialogOpenService.Show(e.Message, _ls["Error"],
                                          EMessageBoxButton.OK,
                                          EMessageBoxImage.Error,
                                          _windowOwner.GetWindow());
        }
        finally
        {
            _progressBarService.RemoveUserTask(userTask);
        }
    }

    /// <summary>
    /// Загружает комменатрии из БД и начинает подписываться на уведомления приходящие с WS
    /// про то что появились новые комменатрии
    /// </summary>
    /// <param name="windowOwner">Окно владелец(для диалогового окна)</param>
    public async Task Load(IWindowOwner windowOwner, IProgressBarService progressBarService)
    {
        // Both services are stored before anything else runs, because notification handling and
        // commands issued after loading rely on them.
        _windowOwner = windowOwner;
        _progressBarService = progressBarService;
        await LoadComments();
        CommentsLoaded?.Invoke(this);
        // The subscription is added only after the first load, so notifications that arrive
        // earlier are not added to the list.
        _commentsNotificationService.NewCommentEvent += CommentsNotificationServiceNewCommentEvent;
    }

    /// <summary>
    /// Отмечаем что сообщения прочитаны
    /// </summary>
    public async Task ReadMessages()
    {
        _logger.LogDebug("ReadMessages");
        try
        {
            // Nothing is sent when the task already has no unread comments.
            if (_taskM.UnreadCommentsCount == 0)
            {
                return;
            }

            // Picks the comment with the highest MessageId; when the master list is empty this is
            // null.
            var maxCommentMessage = _commentsList
                                   .OrderBy(w => w.MessageId)
                                   .LastOrDefault();

            // The service is called only when the newest comment differs from the last one
            // reported. With an empty list and nothing reported yet, both sides are null and the
            // call is skipped.
            if (maxCommentMessage?.Id != _lastReadedCommment?.Id && _taskM.UnreadCommentsCount > 0)
            {
                _lastReadedCommment = maxCommentMessage;
                // прочитать все сообщения вплотно до этого
                await _chatsService
                     .ReadMessage(maxCommentMessage.ChatId, maxCommentMessage.MessageId);

                // The unread counter is reset locally only after the service call returns without
                // throwing.
                _taskM.UnreadCommentsCount = 0;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ReadMessages");
        }
    }

    /// <summary>
    /// Загружаем комментарии к заявке
    /// </summary>
    public async Task LoadComments()
    {
        _logger.LogDebug("LoadComments: {TaskId}", _taskM.Id);
        try
        {
            // The master list is emptied first, so a reload replaces the comments rather than
            // appending duplicates.
            _commentsList.Clear();

            var commentsCount = -1;

            var page = 1;

            // Pages of 100 are requested until a page returns a different count. For example, 250
            // comments take pages 1 to 3 (100, 100, 50); exactly 200 take a third page that
            // returns 0; no comments stop after the first empty page.
            while (commentsCount == 100 || commentsCount == -1)
            {
                var comments = await _taskService.GetTaskCommentsList(_taskM.Id, page, 100);
                foreach (var c in comments)
                {
                    _commentsList.Add(new CommentM(c, _modelDictionariesProvider, c.UserId == _currentUserId));
                }

                commentsCount = comments.Count();
                page++;
            }
        }
        catch (Exception e)
        {
            // On failure the comments loaded so far stay in the master list and are still shown by
            // the FillViewList call below.
            _logger.LogError(e, "Error in LoadComments");
        }


        FillViewList();
    }

    public void Dispose()
    {
        // Unsubscribing releases this instance from the notification service; without it the
        // handler would keep receiving events.
        _commentsNotificationService.NewCommentEvent -= CommentsNotificationServiceNewCommentEvent;
    }

    private void CommentsNotificationServiceNewCommentEvent(object sender, CerebellumRestLib.WS.Models.Comment e)
    {
        _logger.LogDebug("CommentsNotificationServiceNewCommentEvent: {Fio} {TaskId} {CommentTextOrUpdateText}", e.Fio, e.TaskId,
                         e.CommentText   // Если комментарий добавлен из клиентского приложения, то здесь нам приходит CommentText
                      ?? e.UpdateText    // Если комментарий был сгенерирован системой, то здесь нам приходит UpdateText_
                        );
        try
        {
            // Notifications for other tasks are ignored.
            if (e.TaskId != _taskM.Id)
            {
                return;
            }

                // The collections are changed through the UI dispatcher so that updates to lists
                // bound to the view happen on the UI thread, whatever thread raised the event.
                Dispatcher.UIThread.Post((() =>
                {
                    _commentsList.Add(_commentsVMServices.GetCommentM(e));
                    FillViewList();
                }));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Error in {nameof(CommentsNotificationServiceNewCommentEvent)}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }
    }

    /// <summary>
    /// Заполняем список отображения с учётом фильтров
    /// </summary>
    private void FillViewList()
    {
        // The display list is cleared and refilled in place, so bindings to the same collection
        // instance keep working.
        _comments.Clear();
        _commentsList
           .OrderBy(w => w.Id)
           .Where(w => FilterByUserIsChecked ? w.Type == 1 : true)
           .ToList()
           .ForEach(w => _comments.Add(w));
    }

    /// <summary>
    /// Добавляет комментарий
    /// </summary>
    /// <param name="comment">Текст комментария без ФИО</param>
    private async Task<bool> AddComment(string comment)
    {
        // Returns false on empty text, which leaves the input box and HasChange untouched in the
        // command wrapper.
        if (string.IsNullOrEmpty(comment))
        {
            return false;
        }

        try
        {
            // The selected comment's Id, or null when nothing is selected, is sent as the comment
            // this one replies to.
            var newComment = await _taskService.AddComment(_taskM.Id, comment, _selectComment?.Id);
            
            var newCommentM = _commentsVMServices.GetCommentM(newComment);

            // The new comment is added to both lists directly so it appears without reloading or
            // rebuilding the view.
            Comments.Add(newCommentM);

            _commentsList.Add(newCommentM);

            ClearSelectComment();
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in AddComment");
            await _dialogOpenService.Show(e.Message, _ls["Error"],
                                          EMessageBoxButton.OK,
                                          EMessageBoxImage.Error,
                                          _windowOwner.GetWindow());
            // Returning false after the error dialog keeps the user's text in the input box.
            return false;
        }
    }

    private bool CommentsFilter(object obj)
    {
        var comment = obj as CommentM;

        if (comment is not null)
        {
            if (!FilterByUserIsChecked)
            {
                return true;
            }

            return comment.Type == 1;
        }

        return false;
    }

    private async Task OpenPhoto(FileEntry fileEntry, IEnumerable<DesktopCoreLib.Models.TaskModels.FileGroupM> fileGroups)
    {
        // The service downloads the file and returns it with an optional location point, which is
        // passed to the image viewer.
        var (file, locationPoint) = await _commentsVMServices.DownloadCommentFile(fileEntry, fileGroups, _taskM);
        
        // Only photo files are shown; any other result is silently ignored.
        if (file is PhotoFileM photoFileM)
        {
            _dialogOpenService.OpenImage(photoFileM, new[] { photoFileM }, _processService, null, locationPoint);
        }
    }
}
