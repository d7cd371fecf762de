/*
 * Shows a list of timetables and manages them. It loads timetables page by page through a filter
 * and keeps their statistics up to date. It opens edit dialogs for existing or new timetables,
 * deletes checked or selected ones, and exports the tasks of the selected timetable to Excel. Load
 * must run before any command that uses ScheduleFilterVM or _windowOwner, because both are set
 * only there. LoadSchedules is guarded by a one-slot semaphore, so a reload requested while
 * another is running is dropped, not queued. Each long operation adds a UserTask to the shared
 * progress bar service and removes it when the operation ends.
 */
using Avalonia.Controls;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Schedules.ExcelServices;
using IxleZo.Schedules.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels;
using IxleZo.Services.ExportToExcelService.Fabric;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.TaskCreationFabric;
using DesktopCoreLib.Services.TimeService;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.Schedule;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ViewModels
{
    /// <summary>
    /// Класс представления для ScheduleListV
    /// </summary>
    internal class ScheduleListVM : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Провайдер сервисов
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Логгер
        /// </summary>
        private readonly ILogger<ScheduleListVM> _logger;
        /// <summary>
        /// Cервис локализации
        /// </summary>
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Сервис расписаний
        /// </summary>
        private readonly ITimetableServices _timetableServices;
        /// <summary>
        /// Работа с диалогами
        /// </summary>
        private readonly IDialogOpenService _dialogOpenService;
        /// <summary>
        /// Пямять моделей
        /// </summary>
        private readonly IAppDictionariesService _modelDictionariesProvider;
        /// <summary>
        /// Сервис статусов выполнения задач
        /// </summary>
        private readonly IProgressBarService _progressBarService;
        /// <summary>
        /// Фабрика статусов выполнения задач
        /// </summary>
        private readonly IProgressBarServiceFabric _progressBarServiceFabric;
        /// <summary>
        /// Сервис для работы с задачами
        /// </summary>
        private readonly ITasksServiceV2 _tasksService;
        /// <summary>
        /// Фабрика окон создания задач
        /// </summary>
        private readonly ITaskCreationWindowFabric _taskCreationWindowFabric;
        /// <summary>
        /// Фабрика создания TaskM
        /// </summary>
        private readonly ITaskModelFabric _taskModelFabric;
        /// <summary>
        /// Режим редактирования расписания
        /// </summary>
        private readonly bool _isEditSchedule;
        /// <summary>
        /// Сервис для работы с текущим юзером
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Расписания
        /// </summary>
        private readonly ObservableCollection<TimetableM> _schedules;
        /// <summary>
        /// Представление задач
        /// </summary>
        private readonly ITasksVM _tasksVM;
        /// <summary>
        /// Сервис для работы с настройками пользователя
        /// </summary>
        private readonly ISettingsManagerService _settingsManagerService;
        /// <summary>
        /// Сервис работы с экспортом расписания в Excel
        /// </summary>
        private readonly IScheduleExportServices _scheduleExportServices;
        /// <summary>
        /// Сервис для работы с файлами
        /// </summary>
        private readonly IFileService _fileService;
        /// <summary>
        /// Сервис для работы с процессами
        /// </summary>
        private readonly IProcessService _processService;
        /// <summary>
        /// Фабрика окон выбора полей для экспорта в Excel
        /// </summary>
        private readonly IExcelFieldsExportViewFabric _excelFieldsExportV;
        /// <summary>
        /// Объект синхронизации
        /// </summary>
        private readonly SemaphoreSlim _semaphore;

        /// <summary>
        /// Parent window holder, set only in Load; error dialogs in Load and LoadSchedules use it
        /// as their owner.
        /// </summary>
        private IWindowOwner _windowOwner;
        /// <summary>
        /// Фильтр
        /// </summary>
        private ScheduleFilterVM _scheduleFilter;
        /// <summary>
        /// Выбранные расписания
        /// </summary>
        private TimetableM? _selectedSchedule;
        /// <summary>
        /// Общее количество расписаний
        /// </summary>
        private int _totalScheduleCount;
        /// <summary>
        /// Статистика расписаний
        /// </summary>
        private ISchedulesStat _schedulesStat;

        /// <summary>
        /// Settings taken from the settings manager once, when the view model is built.
        /// </summary>
        private IxleZo.Models.Settings.SettingsM _settingsM;

        /// <summary>
        /// Some dependencies come in as parameters; others are resolved from the provider.
        /// GetService returns null for an unregistered service, so the logger and timetable service
        /// may be null. GetRequiredService throws, so construction fails if an export, file,
        /// process or field-view service is missing.
        /// </summary>
        public ScheduleListVM(IServiceProvider serviceProvider,
            ILocalizationService localizationService,
            IDialogOpenService dialogOpenService,
            IAppDictionariesService modelDictionariesProvider,
            ITasksServiceV2 tasksService,
            ITaskCreationWindowFabric taskCreationWindowFabric,
            ITaskModelFabric taskModelFabric,
            ICurrentUserProvider currentUserProvider,
            IProgressBarServiceFabric progressBarServiceFabric,
            ISchedulesStat schedulesStat,
            ITasksVM tasksVM,
            ISettingsManagerService settingsManagerService,
            bool isEditSchedule = false)
        {
            _serviceProvider = serviceProvider;
            _logger = _serviceProvider.GetService<ILogger<ScheduleListVM>>();
            _localizationService = localizationService;
            _timetableServices = _serviceProvider.GetService<ITimetableServices>();
            _dialogOpenService = dialogOpenService;
            _modelDictionariesProvider = modelDictionariesProvider;
            _progressBarServiceFabric = progressBarServiceFabric;
            // The list gets its own progress bar service from the fabric; each edit window gets a
            // separate one.
            _progressBarService = _progressBarServiceFabric.CreateProgressBarService();
            _tasksService = tasksService;
            _taskCreationWindowFabric = taskCreationWindowFabric;
            _taskModelFabric = taskModelFabric;
            _isEditSchedule = isEditSchedule;
            _currentUserProvider = currentUserProvider;
            _tasksVM = tasksVM;
            _settingsManagerService = settingsManagerService;
            SchedulesStat = schedulesStat;
            _scheduleExportServices = _serviceProvider.GetRequiredService<IScheduleExportServices>();
            _fileService = _serviceProvider.GetRequiredService<IFileService>();
            _processService = _serviceProvider.GetRequiredService<IProcessService>();
            _excelFieldsExportV = _serviceProvider.GetRequiredService<IExcelFieldsExportViewFabric>();
            _schedules = new ObservableCollection<TimetableM>();
            _settingsM = _settingsManagerService.GetSettings();
            // One slot, so only one LoadSchedules call at a time can get past the semaphore.
            _semaphore = new SemaphoreSlim(1, 1);
        }

        #region Реализация IDisposable

        /// <summary>
        /// The null-conditional call allows Dispose before Load has created the filter. Setting the
        /// properties to null raises change notifications for bound views.
        /// </summary>
        public void Dispose()
        {
            ScheduleFilterVM?.Dispose();
            _schedules.Clear();
            SelectedSchedule = null;
            SchedulesStat = null;
        }

        #endregion

        #region Настройки отображения

        /// <summary>
        /// Фильтр
        /// </summary>
        public ScheduleFilterVM ScheduleFilterVM
        {
            get => _scheduleFilter;
            // RaiseAndSetIfChanged notifies only when the new reference differs from the stored
            // one.
            set => this.RaiseAndSetIfChanged(ref _scheduleFilter, value);
        }

        /// <summary>
        /// Расписания
        /// </summary>
        public ObservableCollection<TimetableM> Schedules => _schedules;

        /// <summary>
        /// Выбранные расписания
        /// </summary>
        public TimetableM? SelectedSchedule
        {
            get => _selectedSchedule;
            // Commands that depend on the selection re-check their can-execute conditions through
            // WhenAny whenever this value changes.
            set => this.RaiseAndSetIfChanged(ref _selectedSchedule, value);
        }

        /// <summary>
        /// Общее количество расписаний
        /// </summary>
        public int TotalScheduleCount => _totalScheduleCount;

        /// <summary>
        /// Сервис статусов выполнения задач
        /// </summary>
        public IProgressBarService ProgressBarService => _progressBarService;

        /// <summary>
        /// Режим редактирования расписания
        /// </summary>
        public bool IsEditSchedule => _isEditSchedule;

        /// <summary>
        /// Статистика расписаний
        /// </summary>
        public ISchedulesStat SchedulesStat
        {
            get => _schedulesStat;
            // Set from the constructor and cleared to null by Dispose.
            set => this.RaiseAndSetIfChanged(ref _schedulesStat, value);
        }

        #endregion

        #region Загрузка расписаний

        /// <summary>
        /// Инициализация фильтра и загрузка списка расписаний согласно фильтру. 
        /// Данные загружаются постранично, пока сервер возвращает количество элементов равное пачке. 
        /// </summary>
        public async Task Load(ILogger<ScheduleFilterVM> logger, ITimeService timeService, IWindowOwner windowOwner)
        {
            // Order matters: the filter is created, handed to the statistics object, subscribed to
            // and initialized before the first list and stats load.
            _logger.LogDebug($"Load schedules");

            try
            {
                //Сохранение родительского окна
                _windowOwner = windowOwner;

                // The filter gets its own logger and time service from the caller; the rest are
                // resolved from the service provider.
                ScheduleFilterVM = new ScheduleFilterVM(logger,
                    timeService,
                    _modelDictionariesProvider,
                    _serviceProvider.GetService<ICerebellumConfigurationProvider>(),
                    _serviceProvider.GetService<IServiceProvider>(),
                    _serviceProvider.GetService<ITimerServiceFabric>());

                // Gives the statistics object the filter before any statistics request is made.
                SchedulesStat.SetFilter(ScheduleFilterVM);

                //Перезагружаем список расписаний, если изменились параметры фильтра
                ScheduleFilterVM.FilterApplyChanged += async (TimetablesListRequest obj) =>
                {
                    await LoadSchedules(obj);
                    await SchedulesStat.LoadStat(ScheduleFilterVM.GetScheduleStatRequest());
                };

                //Ожидание инициализации значений фильтра
                await ScheduleFilterVM.Load();

                // Runs only after the filter's Load has finished, so the request reflects the
                // initialized filter values.
                await LoadSchedules(ScheduleFilterVM.GetRequestList());

                // The first statistics load takes no request argument, unlike the reload in the
                // filter-change handler.
                await SchedulesStat.LoadStat();

                // IsEditSchedule is a read-only field with no notification of its own, so bindings
                // are told to re-read it here.
                this.RaisePropertyChanged(nameof(IsEditSchedule));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in Load");
                // _windowOwner is assigned first in the try block, so this error dialog still has
                // an owner if building the filter fails.
                await _dialogOpenService.Show(ex.Message,
                    _localizationService.Loc("Error"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    _windowOwner.GetWindow());
            }
        }

        #endregion

        #region Open Schedule

        /// <summary>
        /// Открыть расписание
        /// </summary>
        private ReactiveCommand<Window, Unit>? _openScheduleCmd;
        /// <summary>
        /// Created lazily on first access. It is enabled while SelectedSchedule is non-null and is
        /// re-evaluated on each change of SelectedSchedule.
        /// </summary>
        public ReactiveCommand<Window, Unit> OpenScheduleCmd => _openScheduleCmd ??= ReactiveCommand.CreateFromTask<Window>(OpenSchedule, this.WhenAny(w => w.SelectedSchedule, _ => CanOpenSchedule()));

        /// <summary>
        /// Условия открытия выбранного расписания
        /// </summary>
        private bool CanOpenSchedule() => SelectedSchedule != null;

        /// <summary>
        /// Behaves in two ways. Outside edit mode it only closes the given window with result true,
        /// leaving SelectedSchedule as the choice. In edit mode it opens ScheduleEditVM modally for
        /// the selected timetable and reloads the list and statistics if that dialog returns true.
        /// </summary>
        private async Task OpenSchedule(Window window)
        {
            if (!CanOpenSchedule())
                return;

            if (!IsEditSchedule)
            {
                // The window passed as the command parameter is closed, not an edit window.
                window.Close(true);
                return;
            }

            //Описание задачи выполнения
            var taskDescription = new UserTask(_progressBarService, _localizationService.Loc("ScheduleOpening"));

            try
            {
                // Normally removed in the Opened handler's finally once Init ends; the outer catch
                // removes it if setup fails before that.
                _progressBarService.AddUserTask(taskDescription);

                // The second argument is passed as null; the edit view model gets its own progress
                // bar service, separate from the list's.
                var vm = new ScheduleEditVM(SelectedSchedule.Timetable,
                    null,
                    _serviceProvider.GetService<ILogger<ScheduleEditVM>>(),
                    _localizationService,
                    _dialogOpenService,
                    _tasksService,
                    _modelDictionariesProvider,
                    _taskCreationWindowFabric,
                    _taskModelFabric,
                    _progressBarServiceFabric.CreateProgressBarService(),
                    _currentUserProvider,
                    _serviceProvider);

                var v = new ScheduleEditV();

                // Init runs after the window has opened, so the window appears before its data
                // loads. An Init error is logged and shown, owned by the list window, and the edit
                // window stays open.
                v.Opened += async (s, o) =>
                {
                    try
                    {
                        await vm.Init();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error in {nameof(OpenSchedule)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                        await _dialogOpenService.Show(ex.Message,
                            _localizationService["Error"],
                            EMessageBoxButton.OK,
                            EMessageBoxImage.Error,
                            window);
                    }
                    finally
                    {
                        _progressBarService.RemoveUserTask(taskDescription);
                    }
                };

                // The view model is attached before ShowDialog, so it is in place when Opened
                // fires.
                v.DataContext = vm;

                //Выполнение после закрытия окна
                if (await v.ShowDialog<bool>(window))
                {
                    // A true dialog result means the timetable changed; the list and totals are
                    // reloaded with the current filter request.
                    await LoadSchedules(ScheduleFilterVM.GetRequestList());
                    await SchedulesStat.LoadStat();
                }

                // Runs after the dialog has closed, whatever its result.
                vm.Dispose();
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(taskDescription);
                _logger.LogError(ex, $"Error in OpenSchedule");
                await _dialogOpenService.Show(ex.Message,
                    _localizationService.Loc("Error"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    window);
            }
        }

        #endregion

        #region Create Schedule

        /// <summary>
        /// Видимость кнопки создания расписания
        /// </summary>
        public bool CreateScheduleCmdVisible => CanCreateSchedule();
        /// <summary>
        /// Создать расписание
        /// </summary>
        private ReactiveCommand<Window, Unit>? _createScheduleCmd;
        /// <summary>
        /// Has no can-execute condition; the role check is exposed only through
        /// CreateScheduleCmdVisible.
        /// </summary>
        public ReactiveCommand<Window, Unit> CreateScheduleCmd => _createScheduleCmd ??= ReactiveCommand.CreateFromTask<Window>(CreateSchedule);

        /// <summary>
        /// Условия создания нового расписания
        /// </summary>
        private bool CanCreateSchedule()
        {
            // The roles Parasitism and Promoter cannot create timetables; every other role can.
            // The value is computed on each read, with no change notification.
            var currentUser = _currentUserProvider.GetCurrentUser();

            return currentUser.Role switch
            {
                UserRole.Parasitism or UserRole.Promoter => false,
                _ => true,
            };
        }

        /// <summary>
        /// Works like the edit branch of OpenSchedule, but with a new, empty Timetable. After a
        /// true result it runs the filter's apply command instead of calling LoadSchedules
        /// directly. The progress caption reuses the ScheduleOpening resource.
        /// </summary>
        private async Task CreateSchedule(Window window)
        {
            //Описание задачи выполнения
            var taskDescription = new UserTask(_progressBarService, _localizationService.Loc("ScheduleOpening"));

            try
            {
                _progressBarService.AddUserTask(taskDescription);

                var vm = new ScheduleEditVM(new CerebellumRestLib.Models.JSON.Results.Timetables.Timetable(),
                    null,
                    _serviceProvider.GetService<ILogger<ScheduleEditVM>>(),
                    _localizationService,
                    _dialogOpenService,
                    _tasksService,
                    _modelDictionariesProvider,
                    _taskCreationWindowFabric,
                    _taskModelFabric,
                    _progressBarServiceFabric.CreateProgressBarService(),
                    _currentUserProvider,
                    _serviceProvider);

                var v = new ScheduleEditV();

                v.Opened += async (s, o) =>
                {
                    try
                    {
                        await vm.Init();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error in {nameof(CreateSchedule)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                        await _dialogOpenService.Show(ex.Message,
                            _localizationService["Error"],
                            EMessageBoxButton.OK,
                            EMessageBoxImage.Error,
                            window);
                    }
                    finally
                    {
                        _progressBarService.RemoveUserTask(taskDescription);
                    }
                };

                v.DataContext = vm;

                //Выполнение после закрытия окна
                if (await v.ShowDialog<bool>(window))
                {
                    // A ReactiveCommand runs only when its Execute observable is subscribed. The
                    // command is not awaited, so vm.Dispose below can run before the reload ends.
                    ScheduleFilterVM.ApplyFilterCmd.Execute().Subscribe();
                }

                vm.Dispose();
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(taskDescription);
                _logger.LogError(ex, $"Error in CreateSchedule");
                await _dialogOpenService.Show(ex.Message,
                    _localizationService.Loc("Error"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    window);
            }
        }
        #endregion

        #region Remove Schedule

        /// <summary>
        /// Удалить выбранное расписание
        /// </summary>
        private ReactiveCommand<Window, Unit>? _removeScheduleCmd;
        /// <summary>
        /// The can-execute condition is re-checked only when SelectedSchedule changes; checking
        /// boxes alone does not re-check it.
        /// </summary>
        public ReactiveCommand<Window, Unit> RemoveScheduleCmd => _removeScheduleCmd ??= ReactiveCommand.CreateFromTask<Window>(RemoveSchedule, this.WhenAny(w => w.SelectedSchedule, _ => CanRemoveSchedule()));
        /// <summary>
        /// Условия удаления выбранного расписания
        /// </summary>
        private bool CanRemoveSchedule()
        {
            var currentUser = _currentUserProvider.GetCurrentUser();

            // Needs a selection and a role other than Parasitism or Promoter. The current user is
            // fetched even when nothing is selected.
            return SelectedSchedule != null && currentUser.Role switch
            {
                UserRole.Parasitism or UserRole.Promoter => false,
                _ => true,
            };
        }

        /// <summary>
        /// Удалить выбранное расписание или выделенные (отмеченные) расписания
        /// </summary>
        private async Task RemoveSchedule(Window window)
        {
            // Checked again because the command can also run through code, not only from an
            // enabled button.
            if (!CanRemoveSchedule())
                return;

            // Checked items take priority over the selection. If three items are checked and a
            // fourth is selected, only the three are deleted. If none are checked, only
            // SelectedSchedule is deleted.
            var removeTimetables = _schedules.Any(w => w.IsChecked) ? _schedules.Where(w => w.IsChecked).ToList() : new List<TimetableM> { SelectedSchedule };

            //Запрос подтверждения
            var res = await _dialogOpenService.Show(_localizationService.Localize("DeleteScheduleDialog", removeTimetables.Count),
                _localizationService.Loc("DeleteSchedule"),
                EMessageBoxButton.YesNo,
                EMessageBoxImage.Question,
                window);

            // Any result other than No continues to deletion.
            if (res == EMessageBoxResult.No)
                return;

            //Описание задачи выполнения
            var taskDescription = new UserTask(_progressBarService, _localizationService.Loc("DeleteSchedule"));

            try
            {
                _progressBarService.AddUserTask(taskDescription);

                var count = removeTimetables.Count();
                var index = 0;

                foreach (var removeTimetable in removeTimetables)
                {
                    // Progress is set before each delete. With four items it reads 0, 0.25, 0.5
                    // and 0.75, and never reaches 1 inside the loop.
                    taskDescription.Progress = (double)index / count;

                    // Deletes run one after another. If one throws, the loop stops: earlier
                    // deletions stay done, nothing is removed from the local list, and the error
                    // dialog is shown.
                    await _timetableServices.DeleteTimetable(removeTimetable.Timetable.Id);

                    index++;
                }
                await _dialogOpenService.Show(_localizationService.Loc("DeleteScheduleComplete"),
                    _localizationService.Loc("DeleteSchedule"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Information,
                    window);

                // Removes the deleted items locally first, so the list reflects the deletion
                // before the filtered reload finishes.
                removeTimetables.ForEach(w => _schedules.Remove(w));

                // Reloads through the filter's apply command; Subscribe is needed for the command
                // to run.
                ScheduleFilterVM.ApplyFilterCmd.Execute(Unit.Default).Subscribe();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in RemoveSchedule");
                await _dialogOpenService.Show(ex.Message,
                    _localizationService.Loc("Error"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    window);
            }
            finally
            {
                // Runs on every path after confirmation, including failure.
                _progressBarService.RemoveUserTask(taskDescription);
            }
        }
        #endregion

        #region Закрыть приложение

        /// <summary>
        /// Команда закрытия приложения
        /// </summary>
        private ReactiveCommand<Window, Unit>? _closeCmd;
        public ReactiveCommand<Window, Unit> CloseCmd => _closeCmd ??= ReactiveCommand.Create<Window>(Close);
        /// <summary>
        /// Закрыть приложение
        /// </summary>
        private void Close(Window window)
        {
            // Closes the window passed as the command parameter.
            window.Close();
        }

        #endregion

        #region SelectAllSchedules

        /// <summary>
        /// Выбрать все расписания
        /// </summary>
        private ReactiveCommand<Unit, Unit>? _selectAllSchedules;
        public ReactiveCommand<Unit, Unit> SelectAllSchedulesCmd => _selectAllSchedules ??= ReactiveCommand.Create(SelectAllSchedules);

        /// <summary>
        /// Выбрать все расписания
        /// </summary>
        private void SelectAllSchedules()
        {
            _logger.LogDebug($"ExportToExcel");
            // Checked items take priority in RemoveSchedule, so after this a delete acts on every
            // loaded timetable.
            foreach (var schedule in _schedules)
                schedule.IsChecked = true;
        }
        #endregion

        #region Export to Excel

        /// <summary>
        /// Экспорт в Excel
        /// </summary>
        private ReactiveCommand<Window, Unit>? _exportToExcel;
        /// <summary>
        /// Enabled only when a timetable is selected and its TotalTemplateCount is above zero.
        /// </summary>
        public ReactiveCommand<Window, Unit> ExportToExcelCmd => _exportToExcel ??= ReactiveCommand.CreateFromTask<Window>(ExportToExcel, this.WhenAny(w => w.SelectedSchedule, _ => CanExportToExcel()));

        /// <summary>
        /// Условия экспорта расписания в Excel 
        /// </summary>
        private bool CanExportToExcel() => SelectedSchedule != null && SelectedSchedule.TotalTemplateCount > 0;

        /// <summary>
        /// Loads every task of the selected timetable and narrows custom fields to those that fit
        /// the loaded work types. It then asks the user which fields to export and settles the date
        /// range. Next it builds the workbook in memory and saves it where the user chooses. One
        /// CancellationTokenSource is shared by the task-loading progress entry, the export
        /// progress entry and the export call.
        /// </summary>
        private async Task ExportToExcel(Window window)
        {
            _logger.LogDebug($"ExportToExcel");

            try
            {
                var cancellationTokenSource = new CancellationTokenSource();

                //Загрузка задач
                var tasks = await LoadTasks(cancellationTokenSource);

                //Типы работ загруженных задач
                var types = tasks.GroupBy(w => w.IdWorkType).Select(w => w.Key);

                //Поля фильтруем по типам задач
                var customFields = _modelDictionariesProvider.GetCustomFields().
                    Where(w => w.IsVisible).
                    Where(w => w.IsForAll || types.Any(t => w.NewsTypeIds.Contains(t))).ToList();

                var excelFieldsExportWindow = _excelFieldsExportV.GetExcelFieldsExportView();
                var excelFieldsExportVM = new ExcelFieldsExportVM(customFields.Select(w => w.GetModel()),
                    _currentUserProvider,
                    _localizationService,
                    _dialogOpenService,
                    true);

                // The export window is modal; a false result skips the export but keeps the loaded
                // tasks discarded.
                excelFieldsExportWindow.DataContext = excelFieldsExportVM;

                //Экспорт в Excel
                if (await excelFieldsExportWindow.ShowDialog<bool>(window))
                {
                    //Считываем выбранные поля
                    var fields = excelFieldsExportVM.GetExportCustomFields();
                    // Fixed export fields come from ExportFieldsM; the custom fields come from
                    // GetExportCustomFields.
                    var exportFields = excelFieldsExportVM.ExportFieldsM;

                    MemoryStream? memoryStream = null;

                    //Описание задачи выполнения
                    var taskDescription = new IxleZo.Services.ProgressBarService.ModelViews.UserTask(_progressBarService, _localizationService["ExcelExport"], cancellationTokenSource);

                    try
                    {

                        //Период загрузки
                        if (!_scheduleExportServices.GetSchedulePeriod(SelectedSchedule.Timetable, out var dtFrom, out var dtTo))
                        {
                            //Если период не определен, запрашиваем его у пользователя
                            var exportDatesRequestVM = new ExportDatesRequestVM(dtFrom, dtTo);
                            var exportDatesRequestV = new ExportDatesRequestV();

                            exportDatesRequestV.DataContext = exportDatesRequestVM;

                            if (await exportDatesRequestV.ShowDialog<bool>(window) == true)
                            {
                                dtFrom = exportDatesRequestVM.Start.Value;
                                dtTo = exportDatesRequestVM.Finish.Value;
                            }
                            else
                                return;
                        }
                        //Если задано циклическое расписание, то запрашиваем даты для выгрузки
                        else if (_scheduleExportServices.HasCycleSchedule(SelectedSchedule.Timetable))
                        {
                            // Even with a known period, a cyclic timetable needs explicit dates;
                            // the computed period is only the prefill.
                            var exportDatesRequestVM = new ExportDatesRequestVM(dtFrom, dtTo);
                            var exportDatesRequestV = new ExportDatesRequestV();

                            exportDatesRequestV.DataContext = exportDatesRequestVM;

                            if (await exportDatesRequestV.ShowDialog<bool>(window) == true)
                            {
                                dtFrom = exportDatesRequestVM.Start.Value;
                                dtTo = exportDatesRequestVM.Finish.Value;
                            }
                            else
                                return;
                        }

                        // Added only after the dates are settled, so a cancelled date dialog never
                        // leaves a progress entry behind.
                        _progressBarService.AddUserTask(taskDescription);
                        // Gets the already loaded tasks and the filtered custom field list, so the
                        // export makes no second task request here.
                        memoryStream = await _scheduleExportServices.Export(SelectedSchedule.Timetable, dtFrom.Value, dtTo.Value, exportFields, fields, tasks, customFields, cancellationTokenSource.Token);
                        _progressBarService.RemoveUserTask(taskDescription);

                        // A null stream ends the export silently, with no save dialog.
                        if (memoryStream == null)
                            return;
                    }
                    catch
                    {
                        // Removes the progress entry and rethrows, so the outer catch logs the
                        // error and shows it.
                        _progressBarService.RemoveUserTask(taskDescription);
                        throw;
                    }

                    // If cancellation was requested during loading or export, nothing is saved.
                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    //При наличии файла сохраняем его
                    string? fileName = await _dialogOpenService.SaveFileDialog("schedule", "*.xlsx", "MS Excel", window);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        // ToArray copies the stream's whole contents, whatever the current
                        // position.
                        _fileService.WriteAllBytes(fileName, memoryStream.ToArray());

                        //Открываем папку с сохраненным файлом
                        var directoryName = Path.GetDirectoryName(fileName);
                        // Path.GetDirectoryName keeps only the folder part; for
                        // reports\schedule.xlsx it gives reports.
                        _processService.Start(directoryName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in ExportToExcel");
                await _dialogOpenService.Show(ex.Message,
                    _localizationService["Error"],
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    window);
            }
        }

        /// <summary>
        /// Requests pages of 100 tasks for the selected timetable, starting at page 1, and keeps
        /// going while a full page comes back. With 250 tasks it asks for three pages (100, 100,
        /// 50). With exactly 200 it asks for a third page, which returns empty. Cancellation
        /// returns the tasks gathered so far. Request errors reach ExportToExcel, and finally
        /// removes the progress entry in every case.
        /// </summary>
        private async Task<List<TaskM>> LoadTasks(CancellationTokenSource cancellationTokenSource)
        {
            _logger.LogDebug($"ExportToExcel");

            //Список задач
            List<TaskM> tasks = new List<TaskM>();

            //Следующая страница
            int currPage = 1;

            //Описание задачи выполнения
            var taskDescription = new IxleZo.Services.ProgressBarService.ModelViews.UserTask(_progressBarService, $"{_localizationService["TasksLoading"]} ({tasks.Count()})", cancellationTokenSource);

            try
            {
                _progressBarService.AddUserTask(taskDescription);

                //Чтение данных порционно
                TaskListRequest request;
                CountableList<TaskEntity> res;

                do
                {
                    // Checked before every request, so a cancel stops further pages.
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        _logger.LogDebug($"ExportToExcel cancelled");
                        break;
                    }

                    taskDescription.Caption = $"{_localizationService["TasksLoading"]} ({tasks.Count()})";

                    // The constructor arguments are followed by explicit Limit and Page values;
                    // Limit must stay equal to the 100 in the loop condition.
                    request = new TaskListRequest(0, 100);
                    request.Limit = 100;
                    request.Page = currPage;
                    // Only tasks of the selected timetable are requested.
                    request.ScheduleIds = new int[] { SelectedSchedule.Id };
                    res = await _tasksService.GetTasks(request);

                    // Advanced before the page is processed, so the next iteration asks for the
                    // following page.
                    currPage += 1;

                    foreach (var task in res.List)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            _logger.LogDebug($"ExportToExcel cancelled");
                            // Leaves only the inner loop; the next check at the top of the do loop
                            // then ends paging.
                            break;
                        }

                        TaskM taskM = _taskModelFabric.CreateTaskM(task);
                        tasks.Add(taskM);
                    }
                }
                while (res.List != null && res.List.Count >= 100);

                _logger.LogDebug($"Export tasks count {tasks.Count}");

                return tasks;
            }
            finally
            {
                _progressBarService.RemoveUserTask(taskDescription);
            }
        }
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// If another load holds the semaphore, this call returns at once rather than waiting. A
        /// filter change made during a load is therefore not applied. The UserTask is created
        /// before that check but is added only after the semaphore is taken.
        /// </summary>
        private async Task LoadSchedules(TimetablesListRequest timetablesListRequest)
        {
            //Описание задачи выполнения
            var taskDescription = new UserTask(_progressBarService, _localizationService.Loc("LoadingSchedules"));

            if (_semaphore.CurrentCount == 0)
                return;

            await _semaphore.WaitAsync();

            try
            {
                _progressBarService.AddUserTask(taskDescription);

                // The list is emptied before fetching and refilled in one AddRange after all
                // pages, so it stays empty while loading.
                _schedules.Clear();

                //порционная загрузка постранично
                timetablesListRequest.Limit = 20;
                // The value -1 forces the first request; after that, paging continues only while a
                // page is full. With 45 timetables the loop makes three requests (20, 20, 5); with
                // 40 it makes three (20, 20, 0).
                var limitLoaded = -1;
                var page = 1;

                List<TimetableM> timetables = new List<TimetableM>();

                while (limitLoaded == timetablesListRequest.Limit || limitLoaded == -1)
                {
                    timetablesListRequest.Page = page;
                    //Загружаем список расписаний с сервера
                    var resp = await _timetableServices.GetTimeTables(timetablesListRequest);

                    //кол-во загруженных расписаний на текущем запросе
                    limitLoaded = resp.List.Count;
                    foreach (var timetable in resp.List)
                    {
                        timetables.Add(new TimetableM(timetable));
                    }

                    //пейджинг 
                    page += 1;

                    // Taken from the server's Count on each page, so the last response's value is
                    // the one kept.
                    _totalScheduleCount = (int)resp.Count;
                }

                //сортируем по id от большего к меньшему
                _schedules.AddRange(timetables.OrderByDescending(w => w.Id));

                //Обновляем общее количество расписаний
                this.RaisePropertyChanged(nameof(TotalScheduleCount));

                // Removed here and in the catch, not in finally; the semaphore release is the step
                // in finally.
                _progressBarService.RemoveUserTask(taskDescription);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in LoadSchedules");
                // On failure the list stays empty or partly cleared, and the error is shown owned
                // by the window saved in Load.
                await _dialogOpenService.Show(ex.Message,
                    _localizationService.Loc("Error"),
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    _windowOwner.GetWindow());

                _progressBarService.RemoveUserTask(taskDescription);
            }
            finally
            {
                // Releases the semaphore on every path, so later loads are not blocked after an
                // error.
                _semaphore.Release();
            }
        }



        #endregion
    }
}
