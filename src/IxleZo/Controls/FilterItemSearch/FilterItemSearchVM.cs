/*
 * Exposes the filter items that match a search text as View, and reads back which items are
 * checked. Each change of FindText is trimmed, tested against every item with the supplied match
 * function, and published on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using ReactiveUI;

namespace IxleZo.Controls.FilterItemSearch;

internal class FilterItemSearchVM : ViewModelBase
{
    private readonly ObservableCollection<IFilterItem> _filterItems;
    private readonly Func<object, string, bool> _findFunc;
    private readonly ObservableAsPropertyHelper<IEnumerable<IFilterItem>> _searchResults;
    private string _findText;

    public FilterItemSearchVM(ObservableCollection<IFilterItem> filterItems, Func<object, string, bool> findFunc)
    {
        _filterItems = filterItems;
        _findFunc = findFunc;

        // WhenAnyValue also emits the starting value, so View is filled during construction. A
        // null FindText reaches the match function as null, because the Trim call is
        // null-conditional.
        _searchResults = this.WhenAnyValue(x => x.FindText)
            .Select(filter => filter?.Trim())
            .Select(Find)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, nameof(View));

        // The clear command is enabled only while FindText holds non-whitespace text.
        ClearFindTextCmd = ReactiveCommand.Create(ClearFindText, this.WhenAnyValue(x => x.FindText, findText => !string.IsNullOrWhiteSpace(findText)));
    }

    public string FindText
    {
        get => _findText;
        set => this.RaiseAndSetIfChanged(ref _findText, value);
    }

    public IEnumerable<IFilterItem> View => _searchResults.Value;

    public bool HasFilter()
    {
        // A null IsChecked counts as a filter too, so a partly checked item makes this true.
        return _filterItems.Any(w => w.IsChecked is true || w.IsChecked is null);
    }

    public int[] GetGrouppedCheckedItems()
    {
        // Unlike GetCheckedItems, a group contributes its checked children rather than itself. For
        // example, a group with children 3 (checked) and 4 (unchecked) yields [3].
        return _filterItems.SelectMany(x => x is GroupedFilterItemM gm ? gm.FilterItems.ToList() : new List<FilterItemM> { x as FilterItemM }).Where(x => x.IsChecked == true).Select(x => x.ID).ToArray();
    }

    public int[] GetCheckedItems()
    {
        return _filterItems.Where(x => x.IsChecked == true).Select(x => x.ID).ToArray();
    }

    public IEnumerable<IFilterItem> GetFilterItems()
    {
        return _filterItems.SelectMany(x => x as GroupedFilterItemM != null ? (x as GroupedFilterItemM).FilterItems.ToList() : new List<FilterItemM>() { x as FilterItemM });
    }

    public IEnumerable<IFilterItem> GetOriginalFilterItems()
    {
        return _filterItems;
    }

    public ReactiveCommand<Unit, Unit> ClearFindTextCmd { get; }

    private void ClearFindText()
    {
        FindText = string.Empty;
    }

    private IEnumerable<IFilterItem> Find(string filter)
    {
        // ToList takes a snapshot, so the match function runs once per text change rather than on
        // each read of View.
        return _filterItems
            .Where(w => _findFunc.Invoke(w, filter))
            .ToList();
    }
}
