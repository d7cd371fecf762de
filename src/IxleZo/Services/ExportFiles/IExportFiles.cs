/*
 * Contract that starts an asynchronous export of the given tasks to a path. The caller supplies
 * the cancellation source, the owner window and the progress bar service.
 */
using Avalonia.Controls;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ProgressBarService;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.ExportFiles;

interface IExportFiles
{
	Task StartExport(IEnumerable<TaskM> _tasks, string path, CancellationTokenSource cancellationTokenSource, Window window, IProgressBarService progressBarService);
}
