/*
 * Copies the attachments of a set of tasks into folders under a chosen export root, with progress
 * bars and an error summary. StartExport first loads each task's custom fields, then lets the
 * grouping model and its dialog decide where each attachment goes. For each attachment it gets a
 * local path from the task file cache and copies it under a name from CheckUniqueFile. A shared
 * StringBuilder gathers per-task and per-file error lines that decide the closing dialogs, and a
 * list of written paths lets a cancelled run remove what it copied.
 */
using Avalonia.Controls;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Models.TaskModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ExportFiles.ExportFileGroupping.ViewModels;
using System.IO;
using System.Text;
using System.Linq;
using IxleZo.Services.ExportFiles.ExportFileGroupping.Views;
using System.Net;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using CerebellumRestLib.Helpers;
using DesktopCoreLib.Services.LocalizationService.Models;
using IxleZo.Services.DialogOpenService;
using IxleZo.Tools;
using DesktopCoreLib.Services.ProcessService;

namespace IxleZo.Services.ExportFiles
{
    /// <summary>
    /// Сервис выгрузки файлов
    /// </summary>
    class ExportFiles : IExportFiles
    {
        /// <summary>
        /// Объект для Dependency Injection
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Сервис работы с диалоговыми окнами
        /// </summary>
        private readonly IDialogOpenService _dialogOpenService;
        /// <summary>
        /// Сервис локализации приложения
        /// </summary>
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Сервис логгирования
        /// </summary>
        private readonly ILogger<ExportFiles> _logger;
        /// <summary>
        /// Модель перемещения файлов
        /// </summary>
        private readonly IExportFileGroupping _exportFileGroupping;
        /// <summary>
        /// Сервис запуска проводника
        /// </summary>
        private readonly IProcessService _processService;

        public ExportFiles(IServiceProvider serviceProvider,
            IDialogOpenService dialogOpenService,
            ILocalizationService localizationService)
        {
            // Only these three dependencies come from the constructor; the other services are
            // resolved from the provider below.
            _serviceProvider = serviceProvider;
            _dialogOpenService = dialogOpenService;
            _localizationService = localizationService;
            // GetService returns null for a service that is not registered instead of throwing.
            _logger = _serviceProvider.GetService<ILogger<ExportFiles>>();
            _exportFileGroupping = _serviceProvider.GetService<IExportFileGroupping>();
            _processService = _serviceProvider.GetService<IProcessService>();
        }

        /// <summary>
        /// Стартовать выгрузку
        /// </summary>
        /// <param name="tasks">Задачи</param>
        /// <param name="path">Путь выгрузки</param>
        /// <param name="cancellationTokenSource">Токен отмены операции</param>
        /// <param name="window">Текущее окно</param>
        /// <param name="progressBarService">Сервис отображения загрузки</param>
        public async Task StartExport(IEnumerable<TaskM> tasks, string path, CancellationTokenSource cancellationTokenSource, Window window, IProgressBarService progressBarService)
        {
            // The null-conditional Count lets this log line run before the null check below.
            _logger.LogInformation($"Export tasks files in excel. Task count = '{tasks?.Count()}'");

            // Null or empty input returns before any dialog or progress entry is created.
            if (tasks == null || tasks.Count() == 0)
                return;

            StringBuilder errorList = new StringBuilder();
            // Created outside the try so the finally block can always remove it from the progress
            // bar, even when the grouping dialog is cancelled.
            UserTask userTask = new UserTask(progressBarService, _localizationService["ExportMessageTitle"], cancellationTokenSource);

            try
            {
                //Ленивая загрузка пользовательских полей
                foreach (var task in tasks)
                    await task.SetCustomFields(false, task.CapsRights, task.IdWorkType);

                // Collects every destination file written by this run, and also each destination
                // folder; used only for cleanup on cancel.
                List<string> filesPaths = new List<string>();
                ExportGrouppingV exportGrouppingView = new ExportGrouppingV();
                // Reload gives the grouping model the export root and the tasks; the dialog below
                // edits that model, and GetExportTaskFilePath later reads it to build each
                // attachment's folder.
                _exportFileGroupping?.Reload(path, tasks);
                exportGrouppingView.DataContext = _exportFileGroupping;

                // Closing the dialog without a true result ends the export before anything is
                // copied.
                if (!await exportGrouppingView.ShowDialog<bool>(window))
                    return;

                int index = 0;
                int taskCount = tasks.Count();
                // Both services are resolved once per export and shared by every attachment below.
                IFileService fileService = _serviceProvider.GetService<IFileService>();
                ITaskFileCacheService fileCacheService = _serviceProvider.GetService<ITaskFileCacheService>();

                // The overall task is registered only after the dialog is confirmed.
                progressBarService.AddUserTask(userTask);
                foreach (var task in tasks)
                {
                    index++;
                    _logger.LogDebug($"Export task files ID = '{task.Id}'");
                    // Caption and progress are updated before the cancellation check; for the 3rd
                    // of 4 tasks progress becomes 3 / 4 = 0.75.
                    userTask.Caption = _localizationService.Localize("ExportTaskFiles", index, taskCount);
                    userTask.Progress = (double)index / taskCount;

                    // Cancellation is checked here once per task and again before each attachment,
                    // so a cancel takes effect at the next attachment boundary.
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        _logger.LogDebug("Export tasks cancelled");
                        break;
                    }

                    // A task with no attachments adds an error entry, which later triggers the
                    // error dialog and stops the export folder from opening.
                    if (!task.Attachments.Any())
                    {
                        errorList.AppendLine($"{_localizationService.Loc("Task")} {task.TaskNomer}:");
                        errorList.AppendLine($"\t{_localizationService.Loc("EmptyFiles")}\n\n");
                        continue;
                    }

                    try
                    {
                        _logger.LogDebug("Load files");
                        // The same token is passed to the cache download and checked after it
                        // returns.
                        var cancellationToken = cancellationTokenSource.Token;
                        foreach (var attachment in task.Attachments)
                        {
                            // Awaiting a short delay before each attachment gives the UI thread a
                            // chance to process pending updates such as the progress text.
                            await Task.Delay(1);
                            if (cancellationTokenSource.IsCancellationRequested)
                            {
                                _logger.LogDebug("Export tasks cancelled");
                                break;
                            }

                            // The returned path is a folder, created on demand; the file name is
                            // added later by CheckUniqueFile.
                            string destPath = _exportFileGroupping.GetExportTaskFilePath(task, attachment);

                            _logger.LogDebug("Export in path = '" + destPath + "'");
                            if (!Directory.Exists(destPath))
                                Directory.CreateDirectory(destPath);

                            try
                            {
                                // Each attachment gets its own progress entry named after the
                                // file, nested under the overall export entry.
                                using (var progressTask = new UserTask(progressBarService, string.Format(_localizationService.Localize("ProgressUploadDownloadFileName"), attachment.Name), cancellationTokenSource))
                                {
                                    try
                                    {
                                        progressBarService.AddUserTask(progressTask);
                                        // The cache returns a local file path for the attachment,
                                        // downloading it with progress reports through the
                                        // callbacks below.
                                        string sourcePath = await fileCacheService.GetTaskFilePath(
                                                new TaskFileInfoM
                                                {
                                                    Id = attachment.Id,
                                                    FileType = attachment.FileType,
                                                    SystemName = attachment.FileName
                                                },
                                                progress =>
                                                {
                                                    // A negative report is negated and divided by the
                                                    // attachment size: -512 with a Size of 1024 gives
                                                    // 0.5; without a known size the bar shows 0.
                                                    if (progress < 0)
                                                    {
                                                        progressTask.Progress = attachment.Size.HasValue ?
                                                        -1 * progress / attachment.Size.Value : 0;
                                                    }
                                                    else
                                                        progressTask.Progress = progress;
                                                },
                                                _ =>
                                                {
                                                    // The completion callback disposes and removes the
                                                    // per-file entry; the using block and finally below
                                                    // remove it again on every path.
                                                    progressTask.Dispose();
                                                    progressBarService.RemoveUserTask(progressTask);
                                                },
                                                cancellationToken);

                                        // A cancel that arrives during the download skips the
                                        // copy, so nothing is added to filesPaths for this
                                        // attachment.
                                        if (!cancellationToken.IsCancellationRequested)
                                        {
                                            bool isReadOnly = false;
                                            //Если файл только для чтения
                                            var fileInfo = new FileInfo(sourcePath);
                                            // The read-only flag is cleared on the cached source
                                            // only for the copy and set back right after it.
                                            if (fileInfo.IsReadOnly)
                                            {
                                                //Убираем атрибуты только для чтения, файл будет скопирован в нужно место, затем все будет возвращено обратно
                                                fileInfo.IsReadOnly = false;
                                                // Both the FileInfo property and the file service
                                                // are used to change the attribute, and both are set
                                                // back the same way below.
                                                fileService.SetAttributes(sourcePath, FileAttributes.Normal);
                                                isReadOnly = true;
                                            }

                                            // The unique name keeps an existing file in the target
                                            // folder from being replaced, so overwrite only
                                            // matters if a file appears in between.
                                            string destFile = CheckUniqueFile(destPath, attachment.Name);
                                            fileService.Copy(sourcePath, destFile, overwrite: true);
                                            filesPaths.Add(destFile);

                                            if (isReadOnly)
                                            {
                                                //Проставляем атрибуты только для чтения
                                                fileInfo.IsReadOnly = true;
                                                fileService.SetAttributes(sourcePath, FileAttributes.ReadOnly);
                                            }

                                            _logger.LogDebug($"Save file '{attachment.Id}' complited!");
                                        }
                                    }
                                    finally
                                    {
                                        progressBarService.RemoveUserTask(progressTask);
                                    }
                                }
                            }
                            catch (CerebellumRestLib.Helpers.WebException webException) when (webException.StatusCode == HttpStatusCode.BadGateway || webException.StatusCode == HttpStatusCode.GatewayTimeout)
                            {
                                throw webException;
                            }
                            catch (Exception ex)
                            {
                                // A cancelled request skips this attachment without adding an
                                // error line.
                                if (ex is System.Net.WebException webException &&
                                    webException.Status == WebExceptionStatus.RequestCanceled)
                                    continue;

                                // Any other failure is recorded with task number, file name and
                                // message, and the loop moves on to the next attachment.
                                errorList.AppendLine($"{_localizationService.Loc("Task")} {task.TaskNomer}:");
                                errorList.AppendLine($"{_localizationService.Loc("FileName")}: {attachment.Name}");
                                errorList.AppendLine($"\t{ex.Message}\n\n");
                                continue;
                            }
                            // The folder is recorded too, but only copied files are deleted on
                            // cancel. The same folder can be listed more than once.
                            filesPaths.Add(destPath);
                            continue;
                        }

                        continue;
                    }
                    catch (CerebellumRestLib.Helpers.WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        // A gateway error is shown at once and ends the loop; the remaining tasks
                        // are not exported.
                        await _dialogOpenService.Show(ex.Message, _localizationService.Loc("ExportFilesButton"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Errors thrown outside the attachment loop, such as from reading
                        // Attachments, are recorded per task and the next task is processed.
                        errorList.AppendLine($"{_localizationService.Loc("Task")} {task.TaskNomer}:");
                        errorList.AppendLine($"\t{ex.Message}\n\n");
                    }
                }

                // The overall entry is removed before any closing dialog so it does not stay
                // visible behind them.
                progressBarService.RemoveUserTask(userTask);

                // On cancel, every file copied by this export is deleted. Files that were there
                // before the export are kept. No error or summary dialog is shown.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    _logger.LogDebug("Export tasks cancelled");
                    foreach (var filesPath in filesPaths)
                    {
                        if (File.Exists(filesPath))
                            File.Delete(filesPath);
                    }
                    return;
                }

                if (errorList.Length != 0)
                {
                    // All collected task and file errors are shown together in one dialog.
                    await _dialogOpenService.ShowErrors(
                        window,
                        errorList.ToString(),
                        _localizationService.Loc("ExportMessageTitle"),
                        _localizationService.Loc("ErrorExcelExportTitle") + Environment.NewLine + _localizationService.Loc("ImportExcelErrorText2"));
                }

                // The extra information message appears only when there were errors and more than
                // one task was exported.
                if (errorList.Length != 0 && tasks.Count() != 1)
                {
                    await _dialogOpenService.Show(_localizationService["ExportMessageText"],
                                                  _localizationService["ExportMessageTitle"],
                                                  EMessageBoxButton.OK,
                                                  EMessageBoxImage.Information,
                                                  window);
                }
                // The export root is opened only when no error was collected, including the
                // empty-attachment entries.
                if (errorList.Length == 0)
                {
                    //Открываем папку с файлами
                    _processService.Start(path);
                }
            }
            catch (Exception ex)
            {
                // Errors that reach this point are logged and shown to the user.
                _logger.LogError(ex, "Error in StartExport: " + ex.Message + Environment.NewLine + ex.StackTrace);
                // Errors from custom field loading, the dialog or the services end the export
                // after this message.
                await _dialogOpenService.Show(ex.Message, _localizationService.Loc("ExportFilesButton"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                return;
            }
            finally
            {
                // Runs on every exit, including the early return when the grouping dialog is
                // cancelled and the model was never added.
                progressBarService.RemoveUserTask(userTask);
            }
        }

        /// <summary>
        /// Формирование уникального имени файла
        /// </summary>
        /// <param name="folder">Папка сохранения</param>
        /// <param name="filename">Имя файла</param>
        private string CheckUniqueFile(string folder, string filename)
        {
            // Numbering starts at 1 and is appended to the name that is already taken.
            int attempt = 1;
            // The attachment name is first made valid for the file system before it is combined
            // with the folder.
            string path = Path.Combine(folder, filename.ConvertValidFilePath());
            // The extension is taken once from the first candidate and reused for every retry; a
            // name without one gets suffixes with no extension.
            string extension = Path.GetExtension(path);

            while (File.Exists(path))
            {
                // Each retry builds on the last candidate, not the original name: if "a.txt"
                // exists the next try is "a_1.txt", and if that exists too the next is
                // "a_1_2.txt".
                string name = Path.GetFileNameWithoutExtension(path) + "_" + attempt;
                string filePath = name + extension;
                path = Path.Combine(folder, filePath);
                attempt++;
            }

            return path;
        }
    }
}
