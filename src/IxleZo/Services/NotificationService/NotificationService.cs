/*
 * Turns websocket change batches from the server into task-list edits and user notifications, and
 * exposes the connection state for binding. Connect must run first: it stores the task list and
 * filter, initialises NotificationVM, builds the CerebellumNotification client from the current
 * user and cluster, and subscribes ProcessTaskUpdate to its update stream. Each batch then removes
 * deleted tasks from the local list and adjusts unread comment counters. It also flags server-side
 * changes on the filter and folds the batch into one NotifyM, which it hands to NotificationVM.
 * Status-change events set WsConnStatus and its localised text, and ReConnectWsCmd reads that
 * status to decide whether to reconnect.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using IxleZo.Services.ProgressBarService;
using IxleZo.ViewModels;
using CerebellumRestLib.WS;
using CerebellumRestLib;
using CerebellumRestLib.WS.EventArgs;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.Settings;
using DesktopCoreLib.Domain.Notifications.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CerebellumRestLib.WS.Models;
using IxleZo.Services.WindowOwner;
using System.Threading.Tasks;
using Avalonia.Threading;
using CerebellumRestLib.Helpers;
using DesktopCoreLib.Services.CommentsNotificationService;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.Notification.ViewModels;
using IxleZo.Models.TaskModels;
using IxleZo.Services.SettingsManagerService;
using IxleZo.ViewModels.Filter;
using ReactiveUI;
using Comment = CerebellumRestLib.WS.Models.Comment;

namespace IxleZo.Services.NotificationService
{
    /// <summary>
    /// Служба оповещения, отвечает и за создание и обработку сообщения
    /// </summary>
    internal class NotificationService : ViewModelBase, INotificationService
    {
        #region Fields

        private readonly ILogger<NotificationService> _logger;
        private readonly ILocalizationService _ls;
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Created anew by each Connect call; ReConnect and ReConnectWs use it, so they rely on
        /// Connect having run first.
        /// </summary>
        private CerebellumNotification _cerebellumNotification;
        private readonly ICommentsNotificationService _commentsNotificationService;
        /// <summary>
        /// _tasksVM and _filterChange are set by Connect and read by ProcessTaskUpdate and
        /// HandleTaskDeletes for every incoming batch.
        /// </summary>
        private ITasksVM _tasksVM;
        private IFilterChange _filterChange;

        private readonly SettingsM _settings;

        #endregion

        public NotificationService(ILogger<NotificationService> logger, ICurrentUserProvider currentUserProvider,
            ILocalizationService ls, ISettingsManagerService settingsManagerService,
            ICommentsNotificationService commentsNotificationService, NotificationVM notificationVM)
        {
            _logger = logger;
            _currentUserProvider = currentUserProvider;
            _commentsNotificationService = commentsNotificationService;
            _ls = ls;
            _settings = settingsManagerService.GetSettings();

            // Goes through the property setter so bindings get a change notification for the
            // injected view model.
            NotificationVM = notificationVM;          
        }

        public NotificationVM NotificationVM
        {
            get => _notificationVM;
            private set => this.RaiseAndSetIfChanged(ref _notificationVM, value);
        }
        public string WsConnStatusDesc
        {
            get => _wsConnStatusDesc;
            set => this.RaiseAndSetIfChanged(ref _wsConnStatusDesc, value);
        }
        public ConnectionStatus WsConnStatus
        {
            get => _wsConnStatus;
            set => this.RaiseAndSetIfChanged(ref _wsConnStatus, value);
        }

        #region Public and private methods

        /// <summary>
        /// Конекст для доступа к списку завданий.
        /// </summary>
        /// <param name="tasksVM"></param>
        /// <param name="progressBarService"></param>
        /// <param name="owner"></param>
        public bool Connect(ITasksVM tasksVM, IFilterChange filterChange, IProgressBarService progressBarService, IWindowOwner owner)
        {
            _tasksVM = tasksVM;
            _filterChange = filterChange;
            // The view model receives the progress service, window owner and task list before any
            // notification can arrive.
            _notificationVM.Init(progressBarService, owner, tasksVM);

            var cu = _currentUserProvider.GetCurrentUser();
            // A new client is created on each call, addressed with the current user's URI and
            // given their token; the cluster id is set before Connect so the first connection
            // targets it.
            _cerebellumNotification = new CerebellumNotification(cu.Uri.ToString(), cu.Token);
            _cerebellumNotification.SetClusterId(_currentUserProvider.GetRequestHandler().GetCurrentClusterId());

            _cerebellumNotification.OnConnStatusChange += _cerebellumNotification_OnConnStatusChange;
            // Select is lazy, so the empty Subscribe is what makes ProcessTaskUpdate run on each
            // batch; its return value is discarded.
            _cerebellumNotification.TaskUpdatesObservable.Select(ProcessTaskUpdate).Subscribe();

            // Raised again after Init so views bound to NotificationVM refresh the state it now
            // holds.
            this.RaisePropertyChanged(nameof(NotificationVM));

            // Returns the client's Connect result; status changes arrive later through the handler
            // attached above.
            return _cerebellumNotification.Connect();
        }

        /// <summary>
        /// Переподключается к серверу после обновления Id кластера
        /// </summary>
        public void ReConnect()
        {
            _logger.LogDebug(nameof(ReConnect));
            // The cluster id is re-read first so the reconnect targets the cluster currently
            // selected in the request handler.
            _cerebellumNotification.SetClusterId(_currentUserProvider.GetRequestHandler().GetCurrentClusterId());
            _cerebellumNotification.ReConnect();
        }

        /// <summary>
        /// Обработка ответа websocket
        /// </summary>
        /// <param name="changes"></param>
        /// <returns></returns>
        private TaskUpdates ProcessTaskUpdate(TaskUpdates changes)
        {
            Console.WriteLine("Has changes");
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder m = new StringBuilder();
            // One NotifyM is built per batch, and the loops below overwrite its fields, so the
            // last matching record in each section decides TaskId, UserEdited and NotifyTime.
            NotifyM notifyModel = new NotifyM
            {
                File = new ObservableCollection<FileEntry>()
            };

            // Holds the cleaned text of the last comment in the batch; when it is set, it becomes
            // the message instead of the text collected in m.
            string messageFromComment = null; // Выебистая точка для получения текста только в комментариях

            // A batch without Issues produces no notification and yields null to the stream.
            if (changes.Issues == null)
                return null;

            // Deleted tasks leave the local list before the caller check, so the current user's
            // own deletions are applied too.
            if (changes.Issues.Deletes != null)
                HandleTaskDeletes(changes.Issues.Deletes);

            // Events caused by the current user raise no notification; only the unread counter of
            // the task named by the first comment is reset.
            if (changes.EventCaller == _currentUserProvider.GetCurrentUser().Id)
            {
                var task = _tasksVM.Tasks.FirstOrDefault(w => w.Id == changes.Issues.Comments?.FirstOrDefault()?.TaskId);
                if (task is not null)
                    task.UnreadCommentsCount = 0;
                return changes;
            }

            if (changes.Issues.Deletes != null)
            {
                stringBuilder.AppendLine(this._ls["TaskNotificationDeletionTitle"]);
                foreach (CerebellumRestLib.WS.Models.Task rec in changes.Issues.Deletes)
                {
                    // Each deleted task adds a line with its id to m, so deletions alone are
                    // enough to raise a notification.
                    m.AppendLine($"{this._ls["TaskNotificationDeletionMessage"]}: {rec.Id}");

                    notifyModel.UserEdited = rec.UserFio;
                    notifyModel.NotifyTime = rec.UpdateDate.ToLocalTime();
                }
            }

            if (changes.Issues.Inserts != null)
            {
                // Any insert marks the filter as having server changes, even when the insert is
                // too old to be announced.
                _filterChange.HasChangesOnServer = true; // Изменения на сервере есть, выделяем обновить (#12389)
                stringBuilder.AppendLine(this._ls["TaskNotificationNewTitle"]);
                foreach (CerebellumRestLib.WS.Models.Task rec in changes.Issues.Inserts)
                {
                    // Only tasks created within the last ten minutes are announced: a task created
                    // 5 minutes ago adds a line, one created 15 minutes ago does not.
                    if (rec.Date.ToLocalTime() > DateTime.Now.AddMinutes(-10))
                    {
                        m.AppendLine($"{this._ls["TaskNotificationNewMessage"]}: {rec.Title}");
                        // The explicit cast converts Nomer to int; TaskNew may still be replaced
                        // by a comment type later in the same batch.
                        notifyModel.TaskId = (int)rec.Nomer;
                        notifyModel.NotifyType = NotifyType.TaskNew;

                        notifyModel.UserEdited = rec.UserFio;
                        notifyModel.NotifyTime = rec.UpdateDate.ToLocalTime();
                    }
                }
            }

            if (changes.Issues.Updates != null)
            {
                // Updates set the flag and the target task but add no text, so a batch of updates
                // alone raises no notification.
                _filterChange.HasChangesOnServer = true; // Изменения на сервере есть, выделяем обновить (#12389)
                foreach (CerebellumRestLib.WS.Models.Task rec in changes.Issues.Updates)
                {
                    notifyModel.TaskId = (int)rec.Nomer;
                    notifyModel.UserEdited = rec.UserFio;
                    notifyModel.NotifyTime = rec.UpdateDate.ToLocalTime();
                }
            }

            if (changes.Issues.Comments != null)
            {
                stringBuilder.AppendLine(this._ls["TaskNotificationUpdateTitle"]);
                foreach (Comment comment in changes.Issues.Comments)
                {
                    // Every comment from another user is forwarded to the comments service and
                    // increases the unread counter of its task, if that task is loaded.
                    _commentsNotificationService.AddNewCommentEvent(comment);
                    var task = _tasksVM.Tasks.FirstOrDefault(w => w.Id == comment.TaskId);
                    if (task is not null)
                        task.UnreadCommentsCount++;

                    // вывод файлов из события комментариев

                    if (comment.Diff?.FilesAdded != null && comment.Diff.FilesAdded.Count > 0 || comment.Diff?.FilesDeleted != null && comment.Diff.FilesDeleted.Count > 0)
                    {
                        if (comment.Diff.FilesAdded != null)
                        {
                            foreach (FilesChange item in comment.Diff.FilesAdded)
                            {
                                // A file whose Id or Num fails int.Parse is logged and left out,
                                // and the remaining files are still added.
                                try
                                {
                                    notifyModel.File.Add(new FileEntry
                                    {
                                        CreateDate = item.CreateDate,
                                        FileName = item.FileName,
                                        Id = int.Parse(item.Id),
                                        Link = item.Link,
                                        Name = item.Name,
                                        Num = int.Parse(item.Num),
                                        FileType = this.ConvertFromString(item.Type),
                                        Description = item.Description,
                                        Size = item.Size
                                    });
                                }
                                catch (Exception ex)
                                {
                                    this._logger.LogError(ex, "Error in processing web socket files");
                                }
                            }
                        }
                    }
                    else
                    {
                        // тип операции
                        if (comment.Type == 2)
                        {
                            // A type-2 comment whose text, trimmed and lower-cased, equals one of
                            // four fixed phrases is marked as a radius entry or exit; any other
                            // comment counts as an insert or edit.
                            if (comment.CommentText?.Trim().ToLower() == "Исполнитель покинул зону действия задания.".ToLower()
                                || comment.CommentText?.Trim().ToLower() == "Исполнитель вошел в зону действия задания.".ToLower()
                                || comment.CommentText?.Trim().ToLower() == "Исполнитель находится вне зоны действия задания.".ToLower()
                                || comment.CommentText?.Trim().ToLower() == "Исполнитель находится внутри зоны действия задания.".ToLower())
                            {
                                notifyModel.NotifyOperationType = ENotifyOperationType.EnteringAndExitingTheRadius;
                            }
                            else
                            {
                                notifyModel.NotifyOperationType = ENotifyOperationType.InsertAndEdit;
                            }
                        }
                        else
                        {
                            notifyModel.NotifyOperationType = ENotifyOperationType.InsertAndEdit;
                        }
                    }

                    // TaskId falls back to the comment's task only when no insert or update in
                    // this batch has set it.
                    if (notifyModel.TaskId == 0)
                        notifyModel.TaskId = (int)comment.TaskId;

                    // Comment time overrides any time set by earlier sections, since comments are
                    // processed last.
                    notifyModel.NotifyTime = comment.Date.ToLocalTime();

                    // Заменяем HTML-теги на соответствующие им символы перевода строки, HTML-тег заменяем на пустую строку
                    string messageCommentBuffer = (comment.CommentText + comment.UpdateText).Trim();
                    // Example: "<ul><li>A</li><li>B</li></ul>" becomes "A\nB\n" here, and after
                    // StripHTML and TrimEnd the message is "A\nB".
                    messageCommentBuffer = messageCommentBuffer.Replace("<ul>", "").Replace("</ul>", "")
                        .Replace("</li>", "\n").Replace("<b>", "").Replace("</b>", "").Replace("<li>", "");
                    // StripHTML срезает пустые строки в начале текста. Нужно было переносить их из начала в конец текста, но я
                    // убрал окончательно, пусть будет их сокращение, видимо так и должно быть, что и на вебе
                    messageFromComment = StripHTML(messageCommentBuffer).TrimEnd('\n');
                    // Comments with text are reported as new comments; comments without text,
                    // which carry only UpdateText, are reported as task updates.
                    notifyModel.NotifyType = !string.IsNullOrWhiteSpace(comment.CommentText) ? NotifyType.CommentNew : NotifyType.TaskUpdate;

                    // The comment author overrides any editor set by earlier sections.
                    notifyModel.UserEdited = comment.Fio;
                }
            }

            if (m.Length > 0 || !string.IsNullOrWhiteSpace(messageFromComment))
            {
                // Comment text takes precedence; otherwise the trimmed insert and deletion lines
                // collected in m are used.
                notifyModel.Message = !string.IsNullOrWhiteSpace(messageFromComment) ? messageFromComment : m.ToString().Trim();
                NotificationVM.AddNotification(notifyModel);
            }

            return changes;
        }

        /// <summary>
        /// Если удаление задания с сервера, мы его удаляем с модели и вью_модели
        /// </summary>
        /// <param name="deletes"></param>
        private void HandleTaskDeletes(IEnumerable<CerebellumRestLib.WS.Models.Task> deletes)
        {
            // Each deleted id is looked up among the loaded tasks and ids with no match are
            // dropped; the query is lazy, so lookups run as the loop removes items.
            var result = deletes.Select(x => _tasksVM.Tasks.FirstOrDefault(w => w.Id == x.Id))
                .Where(x => x != null);
            if (result != null)
                foreach (var item in result)
                {
                    _tasksVM.Tasks.Remove(item);
                }
        }

        /// <summary>
        /// Описание статуса websocket соединения
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private void _cerebellumNotification_OnConnStatusChange(object sender, ConnectionStatusChangedArgs e)
        {
            // The raw status is stored first so that ReConnectWs can check for Stopped; the
            // description then follows it.
            this.WsConnStatus = e.Status;
            switch (this.WsConnStatus)
            {
                case ConnectionStatus.Running:
                    WsConnStatusDesc = _ls["NotificationStatusRunning"];
                    break;
                case ConnectionStatus.Connecting:
                    WsConnStatusDesc = _ls["NotificationStatusConnecting"];
                    break;
                case ConnectionStatus.Stopped:
                    WsConnStatusDesc = _ls["NotificationStatusStopped"];
                    break;
                case ConnectionStatus.Closing:
                    WsConnStatusDesc = _ls["NotificationStatusClosing"];
                    break;
                default:
                    // Any status other than the four handled ones throws from inside the client's
                    // event.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Преобразование строки типа файла в перечисление
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private FileType ConvertFromString(string type)
        {
            // Matching is exact and case-sensitive; null, lower-case or unknown values fall back
            // to File.
            switch (type)
            {
                case "PHOTO":
                    return FileType.Photo;
                case "FILE":
                    return FileType.File;
                case "SOUND":
                    return FileType.Sound;
                case "VIDEO":
                    return FileType.Video;
                default:
                    return FileType.File;
            }
        }

        /// <summary>
        /// Комментарии могут содержать тэги <ul>etc., их нужно отсылать при выводе на экран, а задания отсылать не нужно
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string StripHTML(string str)
        {
            if (!str.Contains("<"))
                return str;

            string result;
            try
            {
                // The lazy quantifier removes each tag separately, so "a<b>c</b>" becomes "ac";
                // '.' does not match a newline, so a tag split across lines stays in the text.
                string pattern = @"<.*?>";
                result = Regex.Replace(str, pattern, string.Empty);
            }
            catch
            {
                // If the replace throws, an empty string is returned, which the caller treats as
                // no comment message.
                result = string.Empty;
            }
            return result;
        }

        #endregion

        #region enable reconnect

        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public ICommand ReConnectWsCmd => _reconnectWsCmd ?? (_reconnectWsCmd = ReactiveCommand.Create(ReConnectWs));

        private NotificationVM _notificationVM;
        private ReactiveCommand<Unit, Unit> _reconnectWsCmd;
        private string _wsConnStatusDesc;
        private ConnectionStatus _wsConnStatus;

        /// <summary>
        /// Повторное подключение вебсокета
        /// </summary>
        private void ReConnectWs()
        {
            _logger.LogDebug("Reconnect ws");
            // Reconnecting happens only from the Stopped state; while the connection is running,
            // connecting or closing, the command does nothing.
            if (_wsConnStatus == ConnectionStatus.Stopped)
                _cerebellumNotification.ReConnect();
        }
        #endregion
    }
}
