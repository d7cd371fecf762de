/*
 * View model for a dialog where the user picks an ordered list of grouping fields, and each field
 * becomes one folder level under the export folder. Reload must run first: it stores the folder,
 * keeps only tasks that have attachments, clears the selection and builds the full field list. The
 * add and remove commands move fields between the available ExportFields and the ordered
 * SelectedExportGroupping, and both refresh ExamplePaths. GetExportTaskFilePath then builds the
 * real folder for each exported file, using the same GetPropertyValue as the preview. Apply and
 * Cancel close the window with true or false.
 */
using Avalonia.Controls;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using CerebellumRestLib.Models.JSON.Entities;
using System.Reflection;

namespace IxleZo.Services.ExportFiles.ExportFileGroupping.ViewModels
{
    class ExportFileGroupping : ViewModelBase, IExportFileGroupping
    {
        private readonly ILogger<ExportFileGroupping> _logger;
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// The ordered selection: its first field is the top folder and its last field the deepest.
        /// </summary>
        private readonly ObservableCollection<ExportGrouppingField> _selectedExportGroupping;
        /// <summary>
        /// The available fields, which are the full list minus those already selected.
        /// </summary>
        private ObservableCollection<ExportGrouppingField> _exportFields;
        private ExportGrouppingField _selectExportField;
        private string _folderPath;
        /// <summary>
        /// Set only by Reload. It is a deferred Where query, so each read of TotalFiles or
        /// ExamplePaths runs the filter again.
        /// </summary>
        private IEnumerable<TaskM> _tasks;
        /// <summary>
        /// The full field list in fixed order, used to rebuild ExportFields after every add or
        /// remove.
        /// </summary>
        private List<ExportGrouppingField> _exportGrouppingFields;

        private ReactiveCommand<Window, Unit> _applyCmd;
        private ReactiveCommand<Window, Unit> _cancelCmd;
        private ReactiveCommand<Unit, Unit> _addGrouppingCmd;
        private ReactiveCommand<ExportGrouppingField, Unit> _removeGrouppingCmd;


        /// <summary>
        /// The folder, the tasks and the field lists stay null until Reload is called.
        /// </summary>
        public ExportFileGroupping(ILogger<ExportFileGroupping> logger, ILocalizationService localizationService)
        {
            _logger = logger;
            _localizationService = localizationService;
            _selectedExportGroupping = new ObservableCollection<ExportGrouppingField>();
        }

        #region IExportFileGroupping

        /// <summary>
        /// Получить путь сохранения файла
        /// </summary>
        /// <param name="taskM">Задача</param>
        /// <param name="file">Файл</param>
        /// <returns></returns>
        public string GetExportTaskFilePath(TaskM taskM, FileEntry file)
        {
            _logger.LogDebug($"GetExportTaskFilePath. Task: {taskM.Id} File:{file?.Name}");

            // Each selected field, in order, becomes one path segment, and a null value becomes
            // the localized "NotSelected" text. For example, with Title then Performer chosen, a
            // task titled "Roof" with no performer gives the folder plus "Roof" plus that text.
            var path = _selectedExportGroupping.Select(w => GetPropertyValue(taskM, file, w)?.ToString() ?? _localizationService.Loc("NotSelected"));
            // With nothing selected this gives _folderPath itself. The file name is not added
            // here; only BuildExamplePaths appends it.
            return Path.Combine(_folderPath, Path.Combine(path.ToArray()));
        }

        /// <summary>
        /// Перезагрузить модель
        /// </summary>
        /// <param name="folderPath">Путь сохранения файлов</param>
        /// <param name="tasks">Задачи с прикрепленными вложениями</param>
        public void Reload(string folderPath, IEnumerable<TaskM> tasks)
        {
            _folderPath = folderPath;
            // Tasks whose Attachments is null or empty are left out, so every remaining task has
            // at least one attachment.
            _tasks = tasks.Where(w => w.Attachments != null && w.Attachments.Count() > 0);
            // Clearing the selection and rebuilding the fields resets the dialog for the new set
            // of tasks.
            _selectedExportGroupping.Clear();
            FillExportGrouppingFields();
            OnPropertyChanged(() => ExamplePaths);
        }

        #endregion


        #region Property

        public ObservableCollection<ExportGrouppingField> ExportFields
        {
            get => _exportFields;
            set => OnPropertyChanged(ref _exportFields, value, () => ExportFields);
        }

        public ExportGrouppingField SelectExportField
        {
            get => _selectExportField;
            set => OnPropertyChanged(ref _selectExportField, value, () => SelectExportField);
        }

        public ObservableCollection<ExportGrouppingField> SelectedExportGroupping => _selectedExportGroupping;

        /// <summary>
        /// Built again on every read, from the current selection.
        /// </summary>
        public List<string> ExamplePaths => BuildExamplePaths();

        /// <summary>
        /// The number of attachments summed over the kept tasks.
        /// </summary>
        public int TotalFiles => _tasks.Select(w => w.Attachments).Sum(w => w.Count());
        #endregion

        #region Command

        /// <summary>
        /// Подтвердить
        /// </summary>
        public ReactiveCommand<Window, Unit> ApplyCmd
        {
            // Each command is created on its first read and then cached in its field.
            get => _applyCmd ?? (_applyCmd = ReactiveCommand.Create((Window win) => Apply(win)));
        }

        private void Apply(Window win)
        {
            // Closing with true tells the caller that the user confirmed, and Cancel closes with
            // false.
            win.Close(true);
        }

        /// <summary>
        /// Отменить
        /// </summary>
        public ReactiveCommand<Window, Unit> CancelCmd
        {
            get => _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create((Window win) => Cancel(win)));
        }

        private void Cancel(Window win)
        {
            win.Close(false);
        }

        /// <summary>
        /// Добавить в выбранные
        /// </summary>
        public ReactiveCommand<Unit, Unit> AddGrouppingCmd
        {
            get => _addGrouppingCmd ?? (_addGrouppingCmd = ReactiveCommand.Create(
              () => AddGroupping(),
                this.WhenAny(w => w.SelectExportField, _ => CanAddGroupping())));
        }

        private bool CanAddGroupping() => SelectExportField != null;

        private void AddGroupping()
        {
            if (!CanAddGroupping())
                return;

            // The field is appended, so it becomes the deepest folder level chosen so far.
            _selectedExportGroupping.Add(SelectExportField);
            // Clearing the selection also disables the add command until another field is picked.
            SelectExportField = null;
            OnPropertyChanged(() => SelectedExportGroupping);
            OnPropertyChanged(() => ExamplePaths);
            ReloadExportFields();
        }

        /// <summary>
        /// Удалить из выбранных
        /// </summary>
        public ReactiveCommand<ExportGrouppingField, Unit> RemoveGrouppingCmd
        {
            get => _removeGrouppingCmd ?? (_removeGrouppingCmd = ReactiveCommand.Create((ExportGrouppingField exportField) => RemoveGroupping(exportField)));
        }

        private bool CanRemoveGroupping(ExportGrouppingField grouppingField) => _selectedExportGroupping.Contains(grouppingField);

        private void RemoveGroupping(ExportGrouppingField exportField)
        {
            // A field that is not in the selection is ignored.
            if (!CanRemoveGroupping(exportField))
                return;

            _selectedExportGroupping.Remove(exportField);
            OnPropertyChanged(() => SelectedExportGroupping);
            OnPropertyChanged(() => ExamplePaths);
            // The available list is rebuilt on removal as on adding, so a selected field is never
            // listed in ExportFields.
            ReloadExportFields();
        }

        #endregion


        #region Private
        private void FillExportGrouppingFields()
        {
            // Twelve fields in fixed order. Ten are TaskM property names, read by reflection; one
            // is an attachment property path; the last one stands for the custom fields.
            _exportGrouppingFields = new List<ExportGrouppingField>();
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.TaskNomer), _localizationService.Loc("TaskNumber")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.Title), _localizationService.Loc("Title")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.StageName), _localizationService.Loc("State")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.StadiumName), _localizationService.Loc("Stadium")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.WorkTypeName), _localizationService.Loc("WorkTypes")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.PriorityName), _localizationService.Loc("Priority")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.UserFio), _localizationService.Loc("TaskCreator")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.CreaterOrgName), _localizationService.Loc("OrganisationCreator")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.AssignedOrgName), _localizationService.Loc("PerformerOrganization")));
            _exportGrouppingFields.Add(new ExportGrouppingField(nameof(TaskM.AssignedUserFio), _localizationService.Loc("Performer")));
            // The name is a property path on FileEntry, which GetPropertyValue walks one segment
            // at a time.
            _exportGrouppingFields.Add(new ExportGrouppingAttachmentField($"{nameof(FileEntry.Sticker)}.Title", _localizationService.Loc("Sticker")));
            // This entry has a null Name, and GetPropertyValue recognizes it by its type.
            _exportGrouppingFields.Add(new CustomExportGrouppingField(_localizationService.Loc("NameOfCustomFields")));
            ExportFields = new ObservableCollection<ExportGrouppingField>(_exportGrouppingFields);
        }

        private void ReloadExportFields()
        {
            // The list is rebuilt from the full list, so a removed field comes back at its
            // original place and not at the end.
            ExportFields.Clear();
            foreach (var item in _exportGrouppingFields)
            {
                if (_selectedExportGroupping.Contains(item))
                    continue;

                ExportFields.Add(item);
            }
        }

        /// <summary>
        /// Получить значение свойства
        /// </summary>
        /// <param name="taskM">Задача</param>
        /// <param name="file">Вложение</param>
        /// <param name="property">Свойство</param>
        /// <returns>Значение свойства</returns>
        private string GetPropertyValue(TaskM taskM, FileEntry file, ExportGrouppingField property)
        {
            object pTaskM = null;

            // Each dot-separated segment is read by reflection from the object reached so far. If
            // a property is missing, the last object reached is used; if a value is null, the
            // result is null. For example, a sticker titled "Draft" gives "Draft", and a file with
            // no sticker gives null.
            if (property is ExportGrouppingAttachmentField attachmentField)
            {
                var p = attachmentField.Name.Split('.');

                PropertyInfo P = null;
                object iFileM = file;
                foreach (var item in p)
                {
                    P = iFileM.GetType().GetProperty(item);
                    if (P == null)
                        break;

                    iFileM = P.GetValue(iFileM, null);
                    if (iFileM == null)
                        break;
                }

                pTaskM = iFileM;
            }
            else if (property is CustomExportGrouppingField)
            {
                // The custom-field text is returned without further conversion, because its parts
                // are converted inside BuildNameOfCustomFields. An empty result gives no folder
                // level and not the "NotSelected" text.
                pTaskM = BuildNameOfCustomFields(taskM, file);
                if (pTaskM == null)
                    return null;

                return pTaskM.ToString();
            }
            else
                pTaskM = taskM.GetType().GetProperty(property.Name).GetValue(taskM, null);

            // For plain fields the TaskM property named by Name is read. Null goes back to the
            // caller, which puts in "NotSelected"; any other value goes through
            // ConvertValidFilePath.
            if (pTaskM == null)
                return null;

            return pTaskM.ToString()?.ConvertValidFilePath();
        }

        private List<string> BuildExamplePaths()
        {
            var exportPaths = new List<string>();
            // Only the first five tasks are shown as examples. Each one uses its first attachment,
            // whose name is added after the group folders.
            foreach (var taskM in _tasks.Take(5))
            {
                var file = taskM.Attachments.FirstOrDefault();
                var path = _selectedExportGroupping.Select(w => GetPropertyValue(taskM, file, w) ?? _localizationService.Loc("NotSelected")).ToList();
                exportPaths.Add(Path.Combine(_folderPath, Path.Combine(Path.Combine(path.ToArray()), file.Name.ConvertValidFilePath())));
            }
            return exportPaths;
        }

        private string BuildNameOfCustomFields(TaskM taskM, FileEntry file)
        {
            _logger.LogDebug("GetNameOfCustomFields");

            // Walks one composite value recursively and returns the folder path for the exported
            // file. The index of each subfield group is shown counting from 1.
            string BuildCompositeCustomField(CompositeCustomFieldValueM field, CompositeCustomFieldValueM parent = null, int? parentIndex = null)
            {
                var paths = new List<string>();
                for (int i = 0; i < field.GroupSubfieldValues.Count; i++)
                {
                    foreach (var item in field.GroupSubfieldValues[i].SubfieldsValues)
                    {
                        if (item is FileCustomFieldValueM fileCustomFieldValueM)
                        {
                            // Files are matched by Id, and only FileM entries are compared.
                            if (fileCustomFieldValueM.FieldFiles.Any(w => w is FileM fileM && fileM.Id == file.Id))
                            {
                                // When the composite is nested, its direct parent comes first. For
                                // example, parent "Outer" at group index 1, composite "Inner" at
                                // group 0 and file field "Scan" give "Outer (2)", "Inner (1)",
                                // "Scan".
                                if (parent != null)
                                    paths.Add($"{parent.CustomField.NameRus} ({parentIndex + 1})".ConvertValidFilePath());

                                paths.Add($"{field.CustomField.NameRus} ({i + 1})".ConvertValidFilePath());
                                paths.Add(fileCustomFieldValueM.CustomField.NameRus.ConvertValidFilePath());
                                // A matched file field adds its segments and skips the composite
                                // check for this item.
                                continue;
                            }
                        }

                        if (item is CompositeCustomFieldValueM composit)
                        {
                            // The nested composite gets this composite as parent and i as the
                            // group index. A match therefore names only its direct parent, not
                            // higher levels.
                            var str = BuildCompositeCustomField(composit, field, i);
                            if (!string.IsNullOrEmpty(str))
                                paths.Add(str);
                        }
                    }
                }
                return Path.Combine(paths.ToArray());
            }

            // Group values are skipped at the top level. A task with no other custom fields gives
            // an empty string.
            var tcfs = taskM.CustomFields.Where(w => w is not GroupCustomFieldValueM).ToList();
            if (tcfs.Count == 0)
                return string.Empty;

            var cfs = new List<string>();
            foreach (var cf in tcfs)
            {
                if (cf is FileCustomFieldValueM f)
                {
                    // A top-level file field that holds the file adds just its own name.
                    if (f.FieldFiles.Any(w => w is FileM fileM && fileM.Id == file.Id))
                    {
                        cfs.Add(f.CustomField.NameRus.ConvertValidFilePath());
                        continue;
                    }
                }

                if (cf is CompositeCustomFieldValueM composite)
                {
                    var str = BuildCompositeCustomField(composite);
                    if (!string.IsNullOrEmpty(str))
                        cfs.Add(str);
                }
            }
            // When several fields match, each one adds its own nested segments, in the order of
            // the task's fields.
            return Path.Combine(cfs.ToArray());
        }
        #endregion
    }

    /// <summary>
    /// Name is the key GetPropertyValue reads (a TaskM property, a FileEntry path, or null), and
    /// Title is the text shown to the user.
    /// </summary>
    public class ExportGrouppingField
    {
        public ExportGrouppingField(string name, string title)
        {
            Name = name;
            Title = title;
        }

        public string Name { get; private set; }

        public string Title { get; private set; }
    }

    public class CustomExportGrouppingField : ExportGrouppingField
    {
        public CustomExportGrouppingField(string title) : base(null, title)
        { }
    }

    /// <summary>
    /// A grouping by a property path of the exported file itself (for example "Sticker.Title").
    /// </summary>
    public class ExportGrouppingAttachmentField : ExportGrouppingField
    {
        public ExportGrouppingAttachmentField(string name, string title) : base(name, title)
        { }
    }
}
