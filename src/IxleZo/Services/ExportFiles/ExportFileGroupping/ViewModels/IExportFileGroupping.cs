/*
 * Contract for picking export file paths. Reload takes a target folder and the tasks, and
 * GetExportTaskFilePath maps one task and one file entry to a path.
 */
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels;
using System.Collections.Generic;

namespace IxleZo.Services.ExportFiles.ExportFileGroupping.ViewModels
{
	interface IExportFileGroupping
	{
		string GetExportTaskFilePath(TaskM taskM, FileEntry file);
		void Reload(string folderPath, IEnumerable<TaskM> tasks);
	}
}
