using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.Notifications.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace IxleZo.Controls.Notification.ViewModels
{
    /// <summary>
    /// The notifications of the main window: what the task server's web socket told about tasks
    /// and comments, newest first; a notification opens its task.
    /// </summary>
    internal class NotificationVM : ViewModelBase
    {
        private const int MaxCount = 100;

        private readonly ILogger<NotificationVM> _logger;
        private readonly ILocalizationService _ls;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ITasksServiceV2 _tasksService;
        private readonly ITaskModelFabric _taskModelFabric;
        private IProgressBarService _progressBarService;
        private IWindowOwner _owner;
        private ITasksVM _tasksVM;
        private bool _isOpen;

        public NotificationVM(ILogger<NotificationVM> logger, ILocalizationService ls, IDialogOpenService dialogOpenService,
            ITasksServiceV2 tasksService, ITaskModelFabric taskModelFabric)
        {
            _logger = logger;
            _ls = ls;
            _dialogOpenService = dialogOpenService;
            _tasksService = tasksService;
            _taskModelFabric = taskModelFabric;
        }

        public ObservableCollection<NotifyM> Notifications { get; } = new();

        public int UnreadCount => Notifications.Count(w => !w.IsRead);

        public bool HasUnread => UnreadCount > 0;

        public bool IsOpen
        {
            get => _isOpen;
            set => this.RaiseAndSetIfChanged(ref _isOpen, value);
        }

        public void Init(IProgressBarService progressBarService, IWindowOwner owner, ITasksVM tasksVM)
        {
            _progressBarService = progressBarService;
            _owner = owner;
            _tasksVM = tasksVM;
        }

        /// <summary>
        /// Called from the web socket's thread: the list is changed on the UI thread.
        /// </summary>
        public void AddNotification(NotifyM notify)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Notifications.Insert(0, notify);
                while (Notifications.Count > MaxCount)
                    Notifications.RemoveAt(Notifications.Count - 1);
                RaiseCounts();
            });
        }

        private void RaiseCounts()
        {
            this.RaisePropertyChanged(nameof(UnreadCount));
            this.RaisePropertyChanged(nameof(HasUnread));
        }

        private ReactiveCommand<NotifyM, Unit> _openTaskCmd;
        public ReactiveCommand<NotifyM, Unit> OpenTaskCmd => _openTaskCmd ??= ReactiveCommand.CreateFromTask<NotifyM>(OpenTask);

        private async Task OpenTask(NotifyM notify)
        {
            if (notify == null)
                return;
            notify.IsRead = true;
            RaiseCounts();
            var loadTask = new UserTask(_progressBarService, _ls["GetDataProcess"]);
            try
            {
                _progressBarService?.AddUserTask(loadTask);
                var taskM = _tasksVM?.Tasks.FirstOrDefault(w => w.Id == notify.TaskId)
                            ?? _taskModelFabric.CreateTaskM(await _tasksService.GetTask(notify.TaskId));
                IsOpen = false;
                await _dialogOpenService.OpenEditTask(taskM, _owner);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(OpenTask)}");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _owner?.GetWindow());
            }
            finally
            {
                _progressBarService?.RemoveUserTask(loadTask);
            }
        }

        private ReactiveCommand<Unit, Unit> _readAllCmd;
        public ReactiveCommand<Unit, Unit> ReadAllCmd => _readAllCmd ??= ReactiveCommand.Create(() =>
        {
            foreach (var notify in Notifications)
                notify.IsRead = true;
            RaiseCounts();
        });
    }
}
