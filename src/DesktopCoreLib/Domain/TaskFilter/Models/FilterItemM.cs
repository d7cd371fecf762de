/*
 * One checkable entry in a task filter, carrying an id, a name, a filter type, arbitrary data and
 * a match count. Every IsChecked assignment reports to the shared IFilterChangeable owner and then
 * raises OnCheckedStatusChanged. SetIsChecketWithoutEvent changes the state and binding only. The
 * displayed Name appends the count for most filter types, and changing Count refreshes Name.
 */
using System;

using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;

namespace DesktopCoreLib.Domain.TaskFilter.Models
{
    public class FilterItemM : VMBase, IFilterItem
    {
        private int _id;
        private string _name;
        private EFilterType _typeFilter;
        private object _data;
        private readonly IFilterChangeable _filterChangeable;
        private int _count;
        /// <summary>
        /// Nullable so a three-state check box can bind to it; it starts unchecked.
        /// </summary>
        private bool? _is_checked = false;

        public FilterItemM(int id, string name, EFilterType typeFilter, object data, IFilterChangeable filterChangeable)
        {
            _id = id;
            _name = name;
            _typeFilter = typeFilter;
            _data = data;
            _filterChangeable = filterChangeable;
        }

        public int ID
        {
            get => _id;
            set => OnPropertyChanged(ref _id, value, () => ID);
        }

        public string Name
        {
            get
            {
                if (_typeFilter == EFilterType.Org
                    || _typeFilter == EFilterType.Performer
                    || _typeFilter == EFilterType.CreaterUser
                    || _typeFilter == EFilterType.Contract
                )
                {
                    return _name;
                }

                // Other types get " (n)" appended, e.g. "Open (3)". The suffix is dropped only
                // when IsChecked is exactly false (null still shows it), Count is zero or less,
                // and the owner reports another selected item of this type besides this ID.
                return _name + ((IsChecked == false) && Count <= 0 && _filterChangeable.GetAnyOtherSelectedFilterItem(ID,_typeFilter) ? "" : " (" + Count.ToString() + ")");
            }
        }

        public string OriginalName
        {
            get
            {
                return _name;
            }
        }


        public bool? IsChecked
        {
            get => _is_checked;
            set
            {
                OnPropertyChanged(ref _is_checked, value, () => IsChecked);
                // The owner is told after the binding update, and the event fires after that.
                _filterChangeable.FilterChange();
                
                if (OnCheckedStatusChanged != null)
                {
                    OnCheckedStatusChanged(this, EventArgs.Empty);
                }
            }
        }


        public EFilterType TypeFilter
        {
            get => _typeFilter;
            set => OnPropertyChanged(ref _typeFilter, value, () => TypeFilter);
        }


        public object Data
        {
            get => _data;
            set => OnPropertyChanged(ref _data, value, () => Data);
        }

        public int Count
        {
            get => _count;
            set
            {
                OnPropertyChanged(ref _count, value, () => Count);
                // Name is built from Count, so its binding must be refreshed as well.
                OnPropertyChanged("Name");
            } 
        }

        public event EventHandler OnCheckedStatusChanged;

        public void SetIsChecketWithoutEvent(bool? value)
        {
            // Skips both the owner's FilterChange and OnCheckedStatusChanged, so state can be set
            // without triggering refiltering.
            OnPropertyChanged(ref _is_checked, value, () => IsChecked); 
        }
    }
}
