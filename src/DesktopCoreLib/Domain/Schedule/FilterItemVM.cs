/*
 * Holds a fixed list of options for one filter and the currently selected option, running an
 * optional callback when SelectedItem is assigned.
 */
using DesktopCoreLib.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DesktopCoreLib.Domain.Schedule
{
    public class FilterItemVM<T> : VMBase
    {
        private ObservableCollection<T> _filterItems;
        private T _selectedItem;
        private Action _selectedAction;

        public FilterItemVM(IEnumerable<T> filterItems, Action selectedAction = null)
        {
            // The source sequence is copied into a new collection, so later changes to it are not
            // seen here. A null sequence makes the constructor throw.
            _filterItems = new ObservableCollection<T>(filterItems);
            _selectedAction = selectedAction;
        }

        public T SelectedItem
        {
            get => _selectedItem;
            set 
            {
                OnPropertyChanged(ref _selectedItem, value, () => SelectedItem);
                // The callback is called unconditionally after the change notification, on every
                // assignment.
                if (_selectedAction != null )
                {
                    _selectedAction();
                }
            }
        }
        public ObservableCollection<T> FilterItems { get => _filterItems; }
    }
}
