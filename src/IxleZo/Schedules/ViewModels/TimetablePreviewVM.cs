/*
 * Shows a month preview of a timetable as a six-week calendar grid of days with run times.
 * LoadTimetablePreview asks the timetable service for an edit preview when an edited timetable was
 * given, otherwise a create preview, for the month held in _date. FillRunTimes then lays out 42
 * day cells starting on the Monday on or before the 1st, marks holidays, attaches parsed run times
 * to matching dates and swaps in a new Dates collection. Each TimetablePreviewM picks its
 * background from whether it is a holiday and whether it lies in the previewed month.
 */
using Avalonia.Media;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.Schedules.ViewModels
{
    internal class TimetablePreviewVM : ViewModelBase
    {
        private readonly TimetablesEdit _timetablesEdit;
        private readonly TimetablesCreate _timetablesCreate;
        private readonly ITimetableServices _timetableServices;
        private readonly ILocalizationService _ls;
        private ObservableCollection<TimetablePreviewM> _dates;
        private DateTime _date;
        private ICommand _changeMonthCmd;

        public TimetablePreviewVM(
            ITimetableServices timetableServices,
            ILocalizationService ls,
            TimetablesEdit timetablesEdit = null,
            TimetablesCreate timetablesCreate = null)
        {
            _timetableServices = timetableServices;
            _timetablesEdit = timetablesEdit;
            _timetablesCreate = timetablesCreate;
            _ls = ls;
            var currentDate = DateTime.Now;
            // _date stays on day 1 of a month: the grid counts back from it to the week's Monday,
            // and AddMonths on day 1 never has to clamp the day.
            _date = new DateTime(currentDate.Year, currentDate.Month, 1);
        }

        public string Title
        {
            get
            {
                if (_timetablesCreate == null)
                {
                    return _ls.Localize("PreviewSchedule", _timetablesEdit.Id);
                }

                return _ls["PreviewNewSchedule"];
            }
        }

        public string MonthName => _date.ToString("MMMM", CultureInfo.DefaultThreadCurrentUICulture);

        public int Year => _date.Year;

        public ObservableCollection<TimetablePreviewM> Dates => _dates;

        public ICommand ChangeMonthCmd => _changeMonthCmd ??= ReactiveCommand.CreateFromTask<string>(ChangeMonth);

        private async Task ChangeMonth(string obj)
        {
            if (obj == "add")
            {
                _date = _date.AddMonths(1);
            }

            if (obj == "sub")
            {
                _date = _date.AddMonths(-1);
            }

            // The grid is reloaded before MonthName and Year are raised, so the labels change once
            // the new days are in place.
            await LoadTimetablePreview();
            OnPropertyChanged(() => MonthName);
            OnPropertyChanged(() => Year);
        }

        public async Task LoadTimetablePreview()
        {
            TimetablePreview timetablePreview = null;
            if (_timetablesEdit != null)
            {
                timetablePreview = await _timetableServices.GetEditPreviewTimetable(_timetablesEdit.Id, _date, _timetablesEdit);
            }
            else if (_timetablesCreate != null)
            {
                timetablePreview = await _timetableServices.GetCreatePreviewTimetable(_date, _timetablesCreate);
            }

            // With neither timetable given, or a null result from the service, Dates keeps its
            // previous contents.
            if (timetablePreview != null)
            {
                FillRunTimes(timetablePreview);
            }
        }

        /// <summary>
        /// Fill the <see cref="TimetablePreviewM"/> list
        /// </summary>
        private void FillRunTimes(TimetablePreview timetablePreview)
        {
            var previewData = new List<TimetablePreviewM>();

            // GetHolidays is lazy, so each Any call in the loop re-parses the whole holiday list,
            // and a holiday string not in dd.MM.yyyy form throws FormatException there and ends
            // the fill.
            var holidays = GetHolidays(timetablePreview);

            // DayOfWeek reports Sunday as 0; mapping it to 7 gives Monday 1 through Sunday 7. If
            // the 1st is a Wednesday (3), startDay is -2 and the grid opens on the Monday two days
            // earlier; if it is a Monday, startDay is 0.
            var firstDayOfWeek = (int)_date.DayOfWeek;
            firstDayOfWeek = firstDayOfWeek == 0 ? 7 : firstDayOfWeek;

            var startDay = 1 - firstDayOfWeek;

            // 42 cells are six weeks, enough for the largest case: a 31-day month whose 1st is a
            // Sunday needs 6 + 31 = 37 cells.
            for (int i = 0; i < 42; i++)
            {
                var date = _date.AddDays(startDay);

                if (holidays.Any(w => w.Date == date.Date))
                {
                    // Holiday cells carry no run times even when runs exist for that date.
                    previewData.Add(new TimetablePreviewM(date, _date.Month, isHolyday: true));
                    startDay++;
                    continue;
                }

                var strDate = date.ToString("dd.MM.yyyy");

                // Runs are matched by their date string in the same dd.MM.yyyy form; times that
                // fail TimeSpan.TryParse are dropped, so a day can end up with an empty list.
                var trueDates = timetablePreview.Runs.Where(w => w.Date == strDate);

                if (trueDates.Any())
                {
                    var runsTs = new List<TimeSpan>();
                    foreach (var trueDate in trueDates)
                    {
                        if (TimeSpan.TryParse(trueDate.Time, out var ts))
                        {
                            runsTs.Add(ts);
                        }
                    }

                    previewData.Add(new TimetablePreviewM(date, _date.Month, runsTs));
                }
                else
                {
                    previewData.Add(new TimetablePreviewM(date, _date.Month));
                }

                startDay++;
            }

            // The new collection is published and announced before the old one is cleared, so the
            // view is rebound without first showing an empty grid.
            var oldData = _dates;
            _dates = new ObservableCollection<TimetablePreviewM>();
            _dates.AddRange(previewData);
            this.RaisePropertyChanged("Dates");
            oldData?.Clear();
        }

        private IEnumerable<DateTime> GetHolidays(TimetablePreview schedulePreview)
        {
            foreach (var holidayItem in schedulePreview.Holidays)
            {
                // Each holiday item is turned into text and parsed with a fixed format and the
                // ru-RU culture, regardless of the user's culture.
                yield return DateTime.ParseExact(holidayItem.ToString(), "dd.MM.yyyy", new CultureInfo("ru-RU"));
            }
        }
    }

    internal class TimetablePreviewM
    {
        private readonly DateTime _date;
        private readonly int _month;
        private readonly bool _isHolyday;
        private readonly IEnumerable<TimeSpan> _times;
        private readonly Brush _transporent = new SolidColorBrush(Colors.Transparent);
        private readonly Brush _holiday = new SolidColorBrush(
            Color.FromArgb(100, Colors.Purple.R, Colors.Purple.G, Colors.Purple.B));
        private readonly Brush _gray = new SolidColorBrush(
            Color.FromArgb(50, Color.FromRgb(0x55, 0x55, 0x55).R, Color.FromRgb(0x55, 0x55, 0x55).G, Color.FromRgb(0x55, 0x55, 0x55).B));

        /// <summary>
        /// Times stays null unless a list is passed, so days without runs and holiday days expose
        /// null Times.
        /// </summary>
        public TimetablePreviewM(DateTime date, int month, IEnumerable<TimeSpan> times = null, bool isHolyday = false)
        {
            _date = date;
            _month = month;
            _isHolyday = isHolyday;
            _times = times;
        }

        public DateTime Date => _date;

        public Brush BackgroundBrush
        {
            get
            {
                // The holiday brush wins over the grey out-of-month brush, so a holiday that falls
                // in a neighbouring month still shows purple.
                if (_isHolyday)
                {
                    return _holiday;
                }

                if (!TrueMonth)
                {
                    return _gray;
                }

                return _transporent;
            }
        }

        public IEnumerable<TimeSpan> Times => _times;

        public bool TrueMonth => Date.Month == _month;
    }
}
