using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Schedules.ViewModels;

/// <summary>
/// Элемент фильтра
/// </summary>
public class FilterItemVM<T> : ViewModelBase
{
    /// <summary>
    /// Коллекция значений фильтра
    /// </summary>
    private readonly ObservableCollection<T> _filterItems;

    /// <summary>
    /// Выбранный элемент фильтра
    /// </summary>
    private T _selectedItem;

    private readonly Action? _selectedAction;

    /// <summary>
    /// конструктор
    /// </summary>
    /// <param name="filterItems">Коллекция значений фильтра</param>
    public FilterItemVM(IEnumerable<T> filterItems, Action? selectedAction = null)
    {
        // The source is copied, so later changes to it do not reach FilterItems.
        _filterItems = new(filterItems);
        _selectedAction = selectedAction;
    }

    /// <summary>
    /// Выбранный элемент фильтра
    /// </summary>
    public T SelectedItem
    {
        get => _selectedItem;
        // The callback runs on every set, even when the value did not change and no change
        // notification was raised.
        set
        {
            // Raises the change notification before the callback, so the callback reads the new
            // SelectedItem.
            this.RaiseAndSetIfChanged(ref _selectedItem, value);
            _selectedAction?.Invoke();
        }
    }

    /// <summary>
    /// Коллекция значений фильтра
    /// </summary>
    public ObservableCollection<T> FilterItems => _filterItems;
}
