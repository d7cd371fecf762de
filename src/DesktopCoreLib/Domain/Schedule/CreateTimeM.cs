/*
 * Wraps one schedule time slot for binding. The constructor takes a TimeSpan and a CreateTime
 * record and seeds the bindable IsChecked from the record's On flag. The two Get methods build
 * fresh records from the current check state, with the time written as a 24-hour "HH:mm" string.
 */
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using DesktopCoreLib.Helpers;
using System;

namespace DesktopCoreLib.Domain.Schedule
{
    public class CreateTimeM: VMBase
    {
        private readonly CreateTime _createTime;
        private readonly TimeSpan _time;

        private bool _isChecked;

        public CreateTimeM(TimeSpan time, CreateTime createTime)
        {
            _createTime = createTime;
            _time = time;
            IsChecked = _createTime.On;
        }

        public TimeSpan Time
        {
            get => _time;
        }

        public bool IsChecked
        {
            get => _isChecked;
            set => OnPropertyChanged(ref _isChecked, value, () => IsChecked);
        }

        public CreateTime GetCreateTime()
        {
            // The ticks become a DateTime on day one, so hours wrap past a full day: 25:30 gives
            // "01:30". A negative span makes the DateTime constructor throw.
            return new CreateTime()
            {
                On = IsChecked,
                Time = new DateTime(Time.Ticks).ToString("HH:mm")
            };
        }

        public Time GetEditTime()
        {
            var editTime = _createTime as Time;
            // The Id survives only when the wrapped record is actually a Time. Otherwise the cast
            // gives null and Id is null.
            return new Time
            {
                Id = editTime?.Id,
                On = IsChecked,
                Time = new DateTime(Time.Ticks).ToString("HH:mm")
            };
        }
    }
}
