/*
 * Models one cell of a month calendar grid. The base class fixes the date, the month the grid is
 * showing and a today-highlight flag. DateM adds a checked state and an old flag, and together
 * these pick the cell's background brush. Setting IsChecked on an in-month cell reports the date
 * and its new state through a callback that the owner supplies.
 */
using Avalonia.Media;
using ReactiveUI;
using System;

namespace IxleZo.Schedules.Models
{
    internal abstract class BaseDateM : IxleZo.ViewModels.ViewModelBase
    {
        public BaseDateM(int month, DateTime date, bool isTodayColor)
        {
            _month = month;
            _date = date;
            _isTodayColor = isTodayColor;
        }

        private readonly int _month;

        private readonly DateTime _date;

        private readonly bool _isTodayColor;

        public DateTime Date => _date;

        /// <summary>
        /// True when the cell's date falls in the month the grid was built for; cells that pad the
        /// grid from neighbouring months are false.
        /// </summary>
        public bool TrueMonth => Date.Month == _month;

        public bool IsTodayColor => _isTodayColor;
    }

    internal class DateM : BaseDateM
    {
        public DateM(int month, DateTime date, Action<DateTime, bool> changeDateSelected, bool isChecked = false, bool isTodayColor = true)
            : base(month, date, isTodayColor)
        {
            // Runs before the callback is stored, so setting the initial check state never invokes
            // the callback during construction.
            IsChecked = isChecked;
            _changeDateSelected = changeDateSelected;
        }

        /// <summary>
        /// These brushes are static, so every DateM instance shares them instead of creating its
        /// own per cell.
        /// </summary>
        private static Brush _oldSelected = new SolidColorBrush(Color.FromArgb(85, 0, 0, 255));

        private static Brush _newSelected = new SolidColorBrush(Color.FromArgb(85, 255, 185, 0));

        private static Brush _transporent = new SolidColorBrush(Colors.Transparent);

        private static Brush _gray = new SolidColorBrush(Color.FromArgb(50, 85, 85, 85));

        private bool _isOld = false;

        private bool _isChecked = false;

        private Action<DateTime, bool> _changeDateSelected;

        public bool IsOld
        {
            get => _isOld;
            set
            {
                this.RaiseAndSetIfChanged(ref _isOld, value);

                this.RaisePropertyChanged(nameof(BackgroundBrush));
            }
        }

        public bool IsChecked
        {
            get => _isChecked;

            set
            {
                // Out-of-month cells ignore the assignment entirely, so they can never become
                // checked. For in-month cells the callback fires on every assignment, even when
                // the value did not change.
                if (TrueMonth)
                {
                    this.RaiseAndSetIfChanged(ref _isChecked, value);

                    this.RaisePropertyChanged(nameof(BackgroundBrush));

                    _changeDateSelected?.Invoke(Date, _isChecked);
                }
            }
        }

        public Brush BackgroundBrush
        {
            get
            {
                // Out-of-month shading takes precedence over any checked state. A checked cell
                // uses one of two brushes chosen by IsOld, and an unchecked cell is transparent.
                if (!TrueMonth)
                {
                    return _gray;
                }

                if (IsChecked)
                {
                    if (IsOld)
                    {
                        return _oldSelected;
                    }
                    else
                    {
                        return _newSelected;
                    }
                }

                return _transporent;
            }
        }
    }
}
