/*
 * Opens the modal schedule editor for a timetable. Each call builds a fresh ScheduleEditVM from
 * the services held here and binds it to a new ScheduleEditV. It then loads the view model's data
 * and shows the window modally over the given owner. The view model is disposed once the window
 * closes, and the boolean the window closes with is passed back to the caller.
 */
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Schedules.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ViewModels.Abstract
{
    /// <summary>
    /// Holds the dependencies that ScheduleEditVM needs, so callers only supply the timetable, the
    /// owner window and optional templates.
    /// </summary>
    internal class OpenScheduleDialog : IOpenScheduleDialog
    {
        private readonly ILogger<ScheduleEditVM> _logger;

        private readonly ILocalizationService _localizationService;

        private readonly IDialogOpenService _dialogOpenService;

        private readonly ITasksServiceV2 _tasksService;

        private readonly IAppDictionariesService _dictionaries;

        private readonly ITaskCreationWindowFabric _taskCreationWindowFabric;

        private readonly IProgressBarService _progressBarService;

        private readonly ITaskModelFabric _taskModelFabric;

        private readonly ICurrentUserProvider _currentUserProvider;

        private readonly IServiceProvider _serviceProvider;

        public OpenScheduleDialog(ILogger<ScheduleEditVM> logger,
            ILocalizationService localizationService,
            IDialogOpenService dialogOpenService,
            ITasksServiceV2 tasksService,
            IAppDictionariesService dictionaries,
            ITaskCreationWindowFabric taskCreationWindowFabric,
            IProgressBarServiceFabric progressBarService,
            ITaskModelFabric taskModelFabric,
            ICurrentUserProvider currentUserProvider,
            IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _localizationService = localizationService;
            _dialogOpenService = dialogOpenService;
            _tasksService = tasksService;
            _dictionaries = dictionaries;
            _taskCreationWindowFabric = taskCreationWindowFabric;
            _currentUserProvider = currentUserProvider;
            _taskModelFabric = taskModelFabric;
            _logger = logger;
            // The progress bar service is created once here, so every editor opened through this
            // instance shares it.
            _progressBarService = progressBarService.CreateProgressBarService();
        }

        public async Task<bool> OpenScheduleEditModal(Timetable schedule, IWindowOwner windowOwner, IEnumerable<TaskM> newTemplates = null)
        {
            // newTemplates may be null; it is passed through to the view model as given.
            var vm = new ScheduleEditVM(schedule, newTemplates, _logger, _localizationService, _dialogOpenService,
                _tasksService,
                _dictionaries,
                _taskCreationWindowFabric,
                _taskModelFabric,
                _progressBarService,
                _currentUserProvider,
                _serviceProvider);

            var view = new ScheduleEditV
            {
                DataContext = vm,
            };

            // Init is awaited before the window is shown, so the editor opens with its data
            // already loaded.
            await vm.Init();

            var res = await view.ShowDialog<bool>(windowOwner.GetWindow());

            // Runs only after ShowDialog completes, that is, once the modal window has closed.
            vm.Dispose();

            return res;
        }
    }
}
