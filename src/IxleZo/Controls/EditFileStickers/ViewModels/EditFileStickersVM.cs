/*
 * View model for a dialog that moves attachments of a set of tasks from one sticker (file group)
 * to another. Reload supplies the tasks and resets the choices; the user then picks an optional
 * source group, a target group and which of four file types to include, and the counts and
 * ApplyCmd follow those choices. Apply and Cancel only close the window with true or false. Start
 * does the work: on a background task it walks every attachment, calls SetSticker for each
 * selected one whose sticker differs from the target, and reports progress. Failures are collected
 * in ErrorList, and a cancel offers to save them before closing the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Models.Files;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.AppDictionariesService;

namespace IxleZo.Controls.EditFileStickers.ViewModels
{
    internal class EditFileStickersVM : ViewModelBase
    {
        readonly ILogger<EditFileStickersVM> _logger;
        readonly IAttachmentsService _attachmentsService;
        readonly ILocalizationService _localizationService;
        readonly IProgressBarService _progressBarService;
        readonly IDialogOpenService _dialogOpenService;
        /// <summary>
        /// The groups are fetched once in the constructor. Reload raises a notification for them
        /// but does not fetch them again.
        /// </summary>
        readonly IEnumerable<FileGroupM> _fileGroups;
        readonly ObservableCollection<Checkable<FileTypeM>> _fileTypes;
        /// <summary>
        /// Stays null until Reload is called. While it is null, both counts are 0 and Start sends
        /// nothing.
        /// </summary>
        IEnumerable<TaskM>? _tasks;
        FileGroupM? _oldSelectedFileGroup;
        FileGroupM? _newSelectedFileGroup;
        /// <summary>
        /// Reload does not clear this builder, so lines from one Start run stay in it for the next.
        /// </summary>
        StringBuilder _errorList;
        ReactiveCommand<Window, Unit>? _applyCmd;
        ReactiveCommand<Window, Unit>? _cancelCmd;

        public EditFileStickersVM(ILogger<EditFileStickersVM> logger, IAttachmentsService attachmentsService, IAppDictionariesService modelDictionariesProvider, ILocalizationService localizationService, IProgressBarService progressBarService, IDialogOpenService dialogOpenService)
        {
            _logger = logger;
            _attachmentsService = attachmentsService;
            _localizationService = localizationService;
            _progressBarService = progressBarService;
            _dialogOpenService = dialogOpenService;
            _fileGroups = modelDictionariesProvider.GetFileGroups();
            _fileTypes = new ObservableCollection<Checkable<FileTypeM>>();
            _errorList = new StringBuilder();
            FillCollections();
        }

        public StringBuilder ErrorList => _errorList;        

        public IEnumerable<FileGroupM> FileGroups => _fileGroups;

        /// <summary>
        /// Leaves out the source group so the target always differs from it. With no source group,
        /// `?.Id` yields null, no Id equals null, and every group is offered.
        /// </summary>
        public IEnumerable<FileGroupM> NewFileGroups => _fileGroups.Where(w => w.Id != OldSelectedFileGroup?.Id);

        /// <summary>
        /// NewFileGroups and SelectedTotalFiles both depend on the source group, so both are raised
        /// here.
        /// </summary>
        public FileGroupM? OldSelectedFileGroup
        {
            get => _oldSelectedFileGroup;
            set
            {
                OnPropertyChanged(ref _oldSelectedFileGroup, value, () => OldSelectedFileGroup);
                OnPropertyChanged(() => NewFileGroups);
                OnPropertyChanged(() => SelectedTotalFiles);
            }
        }

        public FileGroupM? NewSelectedFileGroup
        {
            get => _newSelectedFileGroup;
            set
            {
                OnPropertyChanged(ref _newSelectedFileGroup, value, () => NewSelectedFileGroup);
            }
        }

        public ObservableCollection<Checkable<FileTypeM>> FileTypes => _fileTypes;

        /// <summary>
        /// Counts every attachment regardless of the type boxes or the source group, unlike
        /// SelectedTotalFiles.
        /// </summary>
        public int TotalFiles => _tasks?.Select(w => w.Attachments)?.Sum(w => w.Count()) ?? 0;

        /// <summary>
        /// Changes to this count drive the can-execute state of ApplyCmd.
        /// </summary>
        public int SelectedTotalFiles => _tasks?.Sum(w => w.Attachments.Count(IsSelected)) ?? 0;

        /// <summary>
        /// Keeps only attachments whose type is checked (with all four boxes cleared none is kept)
        /// and, once a source group is chosen, that carry it. A group with Id 0 or less is treated as
        /// "no sticker", so it matches attachments whose Sticker is null. Start skips the others.
        /// </summary>
        bool IsSelected(FileEntry f) => _fileTypes.Any(t => t.IsChecked && t.Data.FileType == f.FileType)
            && (OldSelectedFileGroup == null || f.Sticker?.Id == (OldSelectedFileGroup.Id > 0 ? OldSelectedFileGroup.Id : (int?)null));

        /// <summary>
        /// Resets the groups through their setters so their notifications fire, then rebuilds the
        /// type boxes, which are all checked again.
        /// </summary>
        public void Reload(IEnumerable<TaskM> tasks)
        {
            _tasks = tasks;
            OldSelectedFileGroup = null;
            NewSelectedFileGroup = null;
            FillCollections();
            OnPropertyChanged(() => FileGroups);
            OnPropertyChanged(() => FileTypes);
            OnPropertyChanged(() => TotalFiles);
        }

        /// <summary>
        /// Start runs over the whole selection, while Apply only closes the window.
        /// </summary>
        public async Task Start(Window window)
        {
            // The total covers all attachments, not only selected ones, because skipped files also
            // Tick. With 3 and 1 attachments, the total is 4 and each Tick adds 0.25.
            int totalCount = _tasks?.Select(w => w.Attachments.Count())?.Sum() ?? 0;
            CancellationTokenSource source = new CancellationTokenSource();
            UserTask userTask = new UserTask(_progressBarService, _localizationService.Loc("ProcessingFiles"), source);
            int ticks = 0;
            // With no attachments at all, progress is set straight to 1 instead of dividing by
            // zero.
            void Tick() => userTask.Progress = totalCount == 0 ? 1 : (double)++ticks / totalCount;
            // A cancel from the progress bar offers to save the errors collected so far and opens
            // the saved file, then closes the window.
            source.Token.Register(() => Dispatcher.UIThread.Post(async () =>
            {
                // With no errors collected, the window simply closes.
                if (_errorList.Length > 0)
                {
                    string messageBoxText = $"{_localizationService.Loc("editingErrors")}. {_localizationService.Loc("SaveToFile")}?";
                    if (await _dialogOpenService.Show(messageBoxText, _localizationService.Loc("ChangingFileStickers"), EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.Yes)
                    {
                        string? path = await _dialogOpenService.SaveFileDialog("CEREBELLUM_editingErrors_", "*.txt", "Text", window);
                        try
                        {
                            if (path is not null)
                            {
                                File.WriteAllText(path, _errorList.ToString());
                                await window.Launcher.LaunchFileInfoAsync(new FileInfo(path));
                            }
                        }
                        catch (Exception ex)
                        {
                            _ = _dialogOpenService.Show(ex.Message, _localizationService.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        }
                    }
                }
                // The window closes whatever the user answered or whether the save worked.
                window.Close();
            }));
            await Task.Run(async () =>
            {
                _progressBarService.AddUserTask(userTask);
                int existCount = 0;
                // Without a target group nothing is sent, yet the progress entry is still added
                // and removed.
                if (_tasks is not null && NewSelectedFileGroup is not null)
                {
                    foreach (TaskM task in _tasks)
                    {
                        foreach (var file in task.Attachments)
                        {
                            try
                            {
                                if (!IsSelected(file))
                                {
                                    Tick();
                                    continue;
                                }

                                // Files that already carry the target sticker need no server call
                                // but still count toward progress.
                                if (file.Sticker?.Id != NewSelectedFileGroup.Id)
                                {
                                    await _attachmentsService.SetSticker(file.FileType, file.Id, NewSelectedFileGroup.Id,
                                    cancellationToken: source.Token,
                                    progress: null);
                                }
                                Tick();
                                // This break leaves only the inner loop; the outer one checks the
                                // token again below.
                                if (source.Token.IsCancellationRequested) break;
                            }
                            catch (WebException ex)
                            {
                                // A status code of 0 is reported as no response, since there is no
                                // server message to show.
                                if (ex.StatusCode == 0)
                                {
                                    // Error lines name the task Id, not the file, so several
                                    // failures in one task give repeated Ids.
                                    _errorList.Append($"Error Id: {task.Id}; {userTask.Caption}: {_localizationService.Loc("NoResponse")}\n");
                                }
                                else
                                {
                                    _errorList.Append($"Error Id: {task.Id}; {userTask.Caption}: {ex.Message}; {ex.ServerMessage}\n");
                                }
                                _logger.LogWarning(ex, "Error Id: {id}", task.Id);
                                existCount++;
                                Tick();
                            }
                        }
                        if (source.Token.IsCancellationRequested) break;
                    }
                }
                // The entry is removed here after the run, cancelled or not.
                _progressBarService.RemoveUserTask(userTask);
            });
        }

        /// <summary>
        /// Created once on first use. Can-execute is re-evaluated whenever NewSelectedFileGroup or
        /// SelectedTotalFiles raises a change.
        /// </summary>
        public ReactiveCommand<Window, Unit> ApplyCmd => _applyCmd ??= ReactiveCommand.Create<Window>(Apply, this.WhenAny(w => w.NewSelectedFileGroup, w => w.SelectedTotalFiles, (_, _) => CanApply()));
        bool CanApply()
        {
            // SelectedTotalFiles returns 0 when _tasks is null, so the && chain stops before
            // `_tasks!` is reached.
            return NewSelectedFileGroup != null && SelectedTotalFiles > 0 && _tasks!.Any(w => w.Attachments.Any());
        }

        /// <summary>
        /// Re-checks the condition because the command can run before its can-execute state catches
        /// up.
        /// </summary>
        private void Apply(Window window)
        {
            if (CanApply() == false) return;
            window.Close(true);
        }        

        public ReactiveCommand<Window, Unit> CancelCmd => _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);
        /// <summary>
        /// Closing with false lets the caller tell a cancel apart from Apply's true.
        /// </summary>
        void Cancel(Window window)
        {
            window.Close(false);
        }

        /// <summary>
        /// Clearing first keeps repeated Reload calls from piling up duplicate boxes. Each callback
        /// raises SelectedTotalFiles, so toggling a type updates the count and ApplyCmd.
        /// </summary>
        void FillCollections()
        {
            _fileTypes.Clear();
            _fileTypes.Add(new Checkable<FileTypeM>(new FileTypeM(_localizationService.Loc("Photos"), FileType.photo), true, obj =>
            {
                OnPropertyChanged(() => SelectedTotalFiles);
            }));
            _fileTypes.Add(new Checkable<FileTypeM>(new FileTypeM(_localizationService.Loc("Files"), FileType.file), true, obj =>
            {
                OnPropertyChanged(() => SelectedTotalFiles);
            }));
            _fileTypes.Add(new Checkable<FileTypeM>(new FileTypeM(_localizationService.Loc("Audio"), FileType.audio), true, obj =>
            {
                OnPropertyChanged(() => SelectedTotalFiles);
            }));
            _fileTypes.Add(new Checkable<FileTypeM>(new FileTypeM(_localizationService.Loc("Video"), FileType.video), true, obj =>
            {
                OnPropertyChanged(() => SelectedTotalFiles);
            }));            
        }
    }
}
