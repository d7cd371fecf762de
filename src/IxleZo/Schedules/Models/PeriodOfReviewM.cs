/*
 * Edits a review period stored as one nullable count of seconds. Days, hours and minutes are
 * derived from it by integer division. Each setter rebuilds the total from its new part and the
 * other two current parts, raises change notifications and runs the change callback. Seconds
 * exposes the stored total, and HasChange compares it with the constructor value.
 */
using System;
using System.Linq.Expressions;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class PeriodOfReviewM : ViewModelBase
{
    private readonly Action? _changeAction;
    private readonly int? _initValue;

    public PeriodOfReviewM(
        int? periodOfReviewInSec = default,
        Action? changeAction = null)
    {
        _changeAction = changeAction;
        _periodOfReviewInSec = periodOfReviewInSec;
        _initValue = periodOfReviewInSec;
    }


    private int? _periodOfReviewInSec;

    public int? Days
    {
        get
        {
            // Example: 93,780 seconds gives Days 1 (86,400), which leaves 7,380 for Hours 2 and
            // Minutes 3. A null total reads as 0 in every part.
            if (_periodOfReviewInSec.HasValue) return _periodOfReviewInSec.Value / 60 / 60 / 24;
            return 0;
        }
        set
        {
            // Null counts as zero. Because the total is rebuilt from days, hours and minutes, any
            // leftover below one minute is not carried over; for example, 90 seconds becomes 60
            // once any part is set.
            if (value == null) value = 0;
            _periodOfReviewInSec =
                value.Value * 60 * 60 * 24 + (Hours * 60 * 60) + (Minutes * 60);
            this.OnPropertyChanged(() => Days);
            _changeAction?.Invoke();
        }
    }

    public int? Hours
    {
        get
        {
            if (_periodOfReviewInSec.HasValue)
            {
                var startVal = _periodOfReviewInSec.Value;
                var daysInSeconds = Days * 60 * 60 * 24;


                if (daysInSeconds == null) return null;
                var remainingSeconds = (startVal - daysInSeconds.Value);

                return remainingSeconds / 60 / 60;
            }

            return 0;
        }
        set
        {
            if (value == null) value = 0;
            _periodOfReviewInSec =
                (Days * 60 * 60 * 24) + (value.Value * 60 * 60) +
                (Minutes * 60);
            this.OnPropertyChanged(() => Days);
            this.OnPropertyChanged(() => Hours);
            _changeAction?.Invoke();
        }
    }

    public int? Minutes
    {
        get
        {
            if (_periodOfReviewInSec.HasValue)
            {
                var startVal = _periodOfReviewInSec.Value;

                var daysInSeconds = Days * 60 * 60 * 24;
                var hoursInSeconds = Hours * 60 * 60;
                if (daysInSeconds == null || hoursInSeconds == null) return null;

                var daysAndHoursInSeconds = daysInSeconds.Value + hoursInSeconds.Value;

                var remainingSeconds = (startVal - daysAndHoursInSeconds);
                return remainingSeconds / 60;
            }

            return 0;
        }
        set
        {
            if (value == null) value = 0;
            _periodOfReviewInSec = Days * 60 * 60 * 24 + (Hours * 60 * 60) + (value.Value * 60);
            this.OnPropertyChanged(() => Days);
            this.OnPropertyChanged(() => Hours);
            this.OnPropertyChanged(() => Minutes);
            _changeAction?.Invoke();
        }
    }

    public int? Seconds => _periodOfReviewInSec;

    public bool HasChange()
    {
        // Only the totals are compared, so restoring the original split reports no change. A null
        // initial value reports a change after any edit, even setting 0.
        return _periodOfReviewInSec != _initValue;
    }
}
