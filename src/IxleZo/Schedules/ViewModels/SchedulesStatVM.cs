/*
 * Loads per-day timetable statistics for a calendar month and opens a list of timetable runs when
 * a day is picked. LoadStat creates the month model on its first call and wires it back to this
 * class, so the model can reload stats and report date clicks. The filters given to SetFilter
 * supply default stats requests and run queries, so SetFilter must come before a LoadStat without
 * a request and before any date is clicked. Failures in LoadStat and Clear are logged and
 * rethrown, while failures after a date click are shown in a message box.
 */
using Avalonia.Controls;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Schedules.ViewModels.Abstract;
using IxleZo.Schedules.ViewModels.SchedulesStat;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ViewsService;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxleZo.Schedules.Views.SchedulesStat;
using ReactiveUI;

namespace IxleZo.Schedules.ViewModels
{
    internal class SchedulesStatVM : ViewModelBase, ISchedulesStat
    {
        private readonly ILogger<SchedulesStatVM> _logger;
        private readonly ITimetableServices _timetableServices;
        private readonly IServiceProvider _serviceProvider;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _ls;
        private readonly IViewsService _viewsService;

        private IScheduleFilters _scheduleFilters;

        /// <summary>
        /// Stays null until the first LoadStat call; Clear relies on it, so calling Clear earlier
        /// throws, and the error is logged and rethrown.
        /// </summary>
        private ISchedulesStatMonth _schedulesStatMonth;

        public SchedulesStatVM(ILogger<SchedulesStatVM> logger,
            ITimetableServices timetableServices,
            IServiceProvider serviceProvider, 
            IDialogOpenService dialogOpenService,
            ILocalizationService ls,
            IViewsService viewsService)
        {
            _logger = logger;
            _timetableServices = timetableServices;
            _serviceProvider = serviceProvider;
            _dialogOpenService = dialogOpenService;
            _viewsService = viewsService;
            _ls = ls;
        }

        public ISchedulesStatMonth SchedulesStatMonth
        {
            get => _schedulesStatMonth;
            set => this.RaiseAndSetIfChanged(ref _schedulesStatMonth, value);
        }

        public async Task LoadStat(TimetablesStatsRequest? timetablesStatsRequest = null)
        {
            try
            {
                // The month model is built once, so later calls reuse it and keep its current
                // month in FirstDate.
                if (SchedulesStatMonth == null)
                {
                    // The reload callback captures the request from this first call, so every
                    // reload made through the model reuses that request, or the filters when it
                    // was null.
                    SchedulesStatMonth = new SchedulesStatMonth(ChangeDateSelected, async () =>
                    {
                        try
                        {
                            await LoadStat(timetablesStatsRequest);
                        }
                        catch (Exception)
                        {
                            // Already logged in LoadStat; nothing awaits this callback.
                        }
                    });
                }

                var filter = GetFilter(timetablesStatsRequest);

                // Stats are requested from the model's FirstDate, so the month shown decides which
                // dates are fetched.
                var stats = await _timetableServices.GetTimetablesStat(SchedulesStatMonth.FirstDate, filter);

                // A null result leaves the previous stats on the model unchanged.
                if (stats == null)
                {
                    return;
                }

                SchedulesStatMonth.SetSchedulesStat(stats);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in LoadStat");
                throw; 
            }
        }

        public void Clear()
        {
            try
            {
                SchedulesStatMonth.ClearDates();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in LoadStat");
                throw;
            }
        }

        public void SetFilter(IScheduleFilters scheduleFilterVM)
        {
            _scheduleFilters = scheduleFilterVM;
        }


        /// <summary>
        /// Runs as async void because the month model calls it as a plain callback, so errors are
        /// handled here rather than passed to the caller.
        /// </summary>
        private async void ChangeDateSelected(DateTime date)
        {
            // Taken before the try so the error message box can use the same owner window.
            var currentWindow = _viewsService.GetCurrentOwner(true);

            try
            {
                var startDate = date.Date;
                var runsFilter = _scheduleFilters.GetScheduleRunRequest();
                // Fetches pages of 25 until a page comes back short. With 25, 25 and 7 runs, three
                // requests collect 57 runs. With exactly 50 runs, a fourth request returns 0 and
                // ends the loop.
                runsFilter.Limit = 25;
                // -1 forces the first request before any page count is known.
                var countRuns = -1;
                var page = 1;
                var runs = new List<TimetableRun>();
                while (countRuns == runsFilter.Limit || countRuns == -1)
                {
                    runsFilter.Page = page;
                    var result =
                        await _timetableServices.GetTimetableRuns(startDate, runsFilter);
                    countRuns = result.Count();
                    runs.AddRange(result);
                    page++;
                }
                // No dialog opens for a date with no runs.
                if (!runs.Any())
                    return;

                var dlg = new ScheduleStatListV();
                // Dependencies are resolved from the service provider for each click, and each
                // dialog gets its own timer and progress bar service.
                var vm = new ScheduleStatListVM(_serviceProvider.GetService<ILogger<ScheduleStatListVM>>(),
                    _serviceProvider.GetService<ITimerServiceFabric>().GetTimerService(),
                    _serviceProvider.GetService<IAppDictionariesService>(),
                    _serviceProvider.GetService<IOpenScheduleDialog>(),
                    _dialogOpenService, _ls,
                    _serviceProvider.GetService<ITasksServiceV2>(), _serviceProvider.GetService<ITaskModelFabric>(),
                    _serviceProvider.GetService<IProgressBarServiceFabric>().CreateProgressBarService(), _scheduleFilters, dlg, runs, startDate, _timetableServices);
                dlg.DataContext = vm;
                await dlg.ShowDialog(currentWindow);
                // Disposed only after the modal dialog closes. If ShowDialog throws, this line is
                // skipped.
                vm.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ChangeDateSelected");
                await _dialogOpenService.Show(e.Message, _ls["Error"],
                    EMessageBoxButton.OK, EMessageBoxImage.Error,
                    currentWindow);
            }
        }

        private TimetablesStatsRequest GetFilter(TimetablesStatsRequest? scheduleStatRequest)
        {
            // An explicit request wins; otherwise the current filters build one.
            scheduleStatRequest ??= _scheduleFilters.GetScheduleStatRequest();
            return scheduleStatRequest;
        }
    }
}
