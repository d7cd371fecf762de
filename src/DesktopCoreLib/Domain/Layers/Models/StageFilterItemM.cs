/*
 * One selectable entry in the dialog that builds a filter by task stage. It holds an id, a fixed
 * name and background colour, an arbitrary data object, and a three-state check mark. Every
 * assignment to IsChecked calls back into the owning IFilterChangeable so it can recompute the
 * filter.
 */
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Abstract;
using System.Drawing;

namespace DesktopCoreLib.Domain.Layers.Models
{
    /// <summary>
    /// Элемент для диалогового окна создания фильтра по стадиям задач
    /// </summary>
    public class StageFilterItemM : VMBase
    {
        private int _id;
        private string _name;
        /// <summary>
        /// Starts as false (not selected) rather than null, which is the undefined state.
        /// </summary>
        private bool? _is_checked = false;
        private object _data;
        private readonly IFilterChangeable _filterChangeable;

        public StageFilterItemM(int id, string name, object data, IFilterChangeable filterChangeable, Color backgroundBrush)
        {
            _id = id;
            _name = name;
            _data = data;
            // Must not be null, because the IsChecked setter calls it without checking.
            _filterChangeable = filterChangeable;
            // Set only here, because the property has no setter.
            BackgroundBrush = backgroundBrush;
        }

        public int ID
        {
            get { return _id; }
            set
            {
                OnPropertyChanged(ref _id, value,
                    () => ID);
            }
        }

        /// <summary>
        /// Значение фильтра
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Текущее состояние значения фильтра
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                return this._is_checked;
            }
            set
            {
                OnPropertyChanged(ref _is_checked, value,
                    () => IsChecked);

                // Called after the field update, so the owner sees the new state. It runs on every
                // assignment, including one that repeats the current value.
                _filterChangeable.FilterChange();
            }
        }

        /// <summary>
        /// Значение объекта
        /// </summary>
        public object Data
        {
            get
            {
                return this._data;
            }
            set
            {
                OnPropertyChanged(ref _data, value, () => Data);
            }
        }

        /// <summary>
        /// Цвет фона этапа
        /// </summary>
        public Color BackgroundBrush { get; }
    }
}
