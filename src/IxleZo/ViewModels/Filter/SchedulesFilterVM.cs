/*
 * Holds the timetables offered as a schedule filter and the one the user selects, for binding in a
 * view. The constructor copies the list once, and the getter-only property exposes that same
 * collection instance afterwards.
 */
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using DesktopCoreLib.Models.TaskModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxleZo.ViewModels.Filter
{
    internal class SchedulesFilterVM : ViewModelBase
    {
        public SchedulesFilterVM( List<Timetable> list )
        {
            // The constructor copies the list into a new observable collection, so later changes
            // to the caller's list do not reach the view, and a null list throws here.
            _list = new ObservableCollection<Timetable>( list );
        }

        private readonly ObservableCollection<Timetable> _list;
        private Timetable _selectedSchedule;

        public Timetable SelectedSchedule
        {
            get { return _selectedSchedule; }
            set
            {
                // Unlike the organisation filter, this setter goes through the base class's
                // OnPropertyChanged overload, passing the field and a property expression.
                OnPropertyChanged( ref _selectedSchedule, value, () => SelectedSchedule );
            }
        }

        public ObservableCollection<Timetable> List { get { return _list; } }
    }
}
