/*
 * Holds an optional from/to date pair made from two long timestamps converted to local time with
 * the ToLocalTime helper; a null timestamp leaves its date null, and each property raises a change
 * notification when set.
 */
using CerebellumRestLib.Helpers;
using IxleZo.ViewModels;
using System;

namespace IxleZo.Schedules.ViewModels
{
    internal class CronDateGeneratorVM : ViewModelBase
    {
        private DateTime? _fromDate;
        private DateTime? _toDate;

        public CronDateGeneratorVM(long? startDateTime, long? finishDateTime)
        {
            if(startDateTime.HasValue) FromDate = startDateTime.ToLocalTime();
            if (finishDateTime.HasValue) ToDate = finishDateTime.ToLocalTime();
        }

        public DateTime? FromDate 
        {
            get => _fromDate;
            set => this.OnPropertyChanged(ref _fromDate, value, () => FromDate);
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set => this.OnPropertyChanged(ref _toDate, value, () => ToDate);
        }
    }
}
