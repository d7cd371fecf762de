/*
 * Keeps the list of running UserTasks that the progress bar binds to, with FirstUserTask and
 * IsActive derived from it. Additions are delayed by 500 ms, and all list changes are posted to
 * the UI thread and made under one lock, so a task removed before its delayed add has run is never
 * shown. _removedHashes links the two paths: RemoveUserTask records a task it cannot find yet, and
 * the pending AddUserTask drops that task and clears the record.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.ViewModels;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using ReactiveUI;
using System.Threading.Tasks;

namespace IxleZo.Services.ProgressBarService
{
    // ПОТОККОБЕЗОПАСНЫЙ
    internal class ProgressBarService : ViewModelBase, IProgressBarService
    {
        private readonly ILogger<ProgressBarService> _logger;
        private readonly object _lock = new object();

        /// <summary>
        /// Changed only inside UI-thread callbacks while _lock is held.
        /// </summary>
        private readonly ObservableCollection<UserTask> _userTasks; // Объекты могут быть задачами или группами.
        /// <summary>
        /// Hash codes of tasks whose removal arrived before they were added; an entry is cleared
        /// when its add is skipped or when the task is removed while listed.
        /// </summary>
        private readonly HashSet<int> _removedHashes = new HashSet<int>();

        public ProgressBarService(ILogger<ProgressBarService> logger)
        {
            _logger = logger;
            _userTasks = new ObservableCollection<UserTask>();
        }

        public UserTask FirstUserTask => UserTasks.FirstOrDefault();
        public ObservableCollection<UserTask> UserTasks => _userTasks;
        public bool IsActive => UserTasks.Any();

        public void AddUserTask(UserTask userTask)
        {
            // Добавляем задачу с задержкой. Если она будет удалена до добавления в список, она в список не добавится
            Task.Run(async () =>
            {
                _logger.LogTrace($"{this.GetHashCode()} AddUserTask Start:[{userTask.GetHashCode()}]{userTask.Caption} RemovedHashes:{_removedHashes.Count} UserTasks:{UserTasks.Count}");
                // Tasks disposed within this delay never reach the list, so the bar does not flash
                // for short operations.
                await Task.Delay(500);
                Dispatcher.UIThread.Post(() => // Add UserTask
                {
                    lock (_lock)
                    {
                        _logger.LogTrace($"{this.GetHashCode()} AddUserTask Adding:[{userTask.GetHashCode()}]{userTask.Caption} RemovedHashes:{_removedHashes.Count} UserTasks:{UserTasks.Count}");
                        // A removal already recorded for this task cancels the add, and the hash
                        // is removed so that the record is used only once.
                        if (_removedHashes.Contains(userTask.GetHashCode()))
                        {
                            _logger.LogTrace($"{this.GetHashCode()} AddUserTask Adding:[{userTask.GetHashCode()}]{userTask.Caption} RemovedHashes Contains UserTasks:{UserTasks.Count}");
                            _removedHashes.Remove(userTask.GetHashCode());
                            // Если тут еще добавить UserTasks.Remove, то группа останется, но пустая, к сожалению почему-то удаляется правильно и без этого
                            // Но в добавленных в список, если добавлено UserTasks.Remove, то задачи в группах удаляются
                            return;
                        }

                        UserTasks.Add(userTask); // Обращения к UserTasks из разных потоков вызывают исключение, у меня таких потоков не более одного т.e. UIThread
                        _logger.LogTrace($"{this.GetHashCode()} AddUserTask End:[{userTask.GetHashCode()}]{userTask.Caption} RemovedHashes:{_removedHashes.Count} UserTasks:{UserTasks.Count}");
                        // Derived properties are raised after the add because they read UserTasks.
                        this.RaisePropertyChanged(nameof(FirstUserTask));
                        this.RaisePropertyChanged(nameof(IsActive));
                        this.RaisePropertyChanged(nameof(UserTasks));
                    }
                });
            });
        }

        public void RemoveUserTask(UserTask userTask)
        {
            // Runs on the UI thread, so it is ordered with the adds that AddUserTask posts there.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                lock (_lock)
                {
                    // If the task is already listed, it is removed and any earlier record of its
                    // hash is cleared.
                    if (UserTasks.Contains(userTask))
                    {
                        UserTasks.Remove(userTask);
                        if (_removedHashes.Contains(userTask.GetHashCode()))
                            _removedHashes.Remove(userTask.GetHashCode());
                        _logger.LogTrace($"{this.GetHashCode()} RemoveUserTask:[{userTask.GetHashCode()}]{userTask.Caption} " +
                                         $"UserTasks.Remove({userTask.GetHashCode()}) UserTasks:{UserTasks.Count}");
                    }
                    else
                    {
                        // If the task is not listed yet, its hash is recorded so the pending
                        // AddUserTask skips it.
                        bool resultOfRemovedHashesAdd = _removedHashes.Add(userTask.GetHashCode());
                        _logger.LogTrace($"{this.GetHashCode()} RemoveUserTask:[{userTask.GetHashCode()}]{userTask.Caption} " +
                                         $"RemovedHashes.Add({userTask.GetHashCode()}) {resultOfRemovedHashesAdd} UserTasks:{UserTasks.Count}");

                        // Удяляем задачи, хэш которых есть в списке. Такое может быть из-за задержки в AddUserTask()
                        if (_removedHashes.Any())
                        {
                            // Any listed task whose hash is recorded is also removed, one per pass
                            // until none match; those hashes stay recorded.
                            UserTask removedTask =
                                UserTasks.FirstOrDefault(x => _removedHashes.Contains(x.GetHashCode()));
                            while (removedTask is not null)
                            {
                                UserTasks.Remove(removedTask);
                                _logger.LogTrace($"{this.GetHashCode()} RemoveUserTask:[{userTask.GetHashCode()}]{userTask.Caption} " +
                                                 $"WHILE -> UserTasks.Remove({userTask.GetHashCode()}) UserTasks:{UserTasks.Count}");
                                removedTask = UserTasks.FirstOrDefault(x => _removedHashes.Contains(x.GetHashCode()));
                            }
                        }
                    }

                    _logger.LogTrace($"{this.GetHashCode()} RemoveUserTask:[{userTask.GetHashCode()}]{userTask.Caption} RemovedHashes:{_removedHashes.Count} UserTasks:{UserTasks.Count}"); // не удалять строку
                    // Raised in both branches because either one may have changed the list.
                    this.RaisePropertyChanged(nameof(IsActive));
                    this.RaisePropertyChanged(nameof(FirstUserTask));
                }
            });
        }
    }
}
