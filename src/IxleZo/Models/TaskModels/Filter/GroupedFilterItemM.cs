/*
 * Models a group node in a checkbox filter that holds FilterItemM children and has a three-state
 * check. Checking the group pushes the state to every child with the filter-change event frozen,
 * then raises the event once and calls FilterChange on the IFilterChangeable owner. Child check
 * changes come back through ChildItemCheckedStatusChangedHandler, which recomputes the group
 * state. Collection changes keep the child subscriptions in step, Dispose detaches them, and the
 * Filter text drives a reactive search that feeds View.
 */
using IxleZo.ViewModels;
using DesktopCoreLib;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppEvents;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace IxleZo.Models.TaskModels.Filter;

[DebuggerDisplay("{ID} — {Name} — {IsChecked}")]
internal class GroupedFilterItemM : ViewModelBase, IFilterItem, IDisposable
{
    readonly IFilterChangeable _filterChangeable;
    readonly IServiceProvider _serviceProvider;
    readonly IAppEvents _appEvents;
    readonly ObservableAsPropertyHelper<IEnumerable<FilterItemM>> _searchResults;
    string _filterChangeEventName;
    readonly List<FilterItemM> _subscribedItems = new();

    public IEnumerable<FilterItemM> View => _searchResults.Value;

    /// <summary>
    /// Backing fields are assigned directly, so no change notifications fire during construction.
    /// IAppEvents must be registered in the provider, or GetRequiredService throws.
    /// </summary>
    public GroupedFilterItemM(int id, string name, EFilterType workType,
        object gr,
        IFilterChangeable filterChangeable,
        IServiceProvider serviceProvider, string filterChangeEventName = "FilterChange")
    {
        _id = id;
        _name = name;
        _type_filter = workType;
        _data = gr;
        _filterChangeable = filterChangeable;
        _serviceProvider = serviceProvider;
        _filterChangeEventName = filterChangeEventName;

        _appEvents = serviceProvider.GetRequiredService<IAppEvents>();

        // WhenAnyValue emits the current Filter at once, so View starts as every child with a
        // non-null OriginalName. Each later Filter change reruns Find and publishes the result on
        // the main thread.
        _searchResults = this.WhenAnyValue(x => x.Filter)
            .Select(filter => filter?.Trim())
            .Select(Find)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, nameof(View));

        FilterItems.CollectionChanged += FilterItems_CollectionChanged;
    }

    ObservableCollection<FilterItemM> _filterItems = new();
    public ObservableCollection<FilterItemM> FilterItems
    {
        get => _filterItems;
        set => this.RaiseAndSetIfChanged(ref _filterItems, value);
    }


    private int _count;
    public int Count
    {
        get => _count;
        // Name embeds the count, so Name is announced as changed too.
        set
        {
            this.RaiseAndSetIfChanged(ref _count, value);
            this.RaisePropertyChanged("Name");
        }
    }

    object _data;
    public object Data
    {
        get => _data;
        set
        {
            this.RaiseAndSetIfChanged(ref _data, value);
        }
    }

    int _id;
    public int ID
    {
        get => _id;
        set
        {
            this.RaiseAndSetIfChanged(ref _id, value);
        }
    }

    bool? _is_checked = false;
    public virtual bool? IsChecked
    {
        get => _is_checked;
        // The cascade runs on every assignment, even an unchanged one, because only the
        // notification is guarded. Assigning null unchecks every child.
        set
        {
            this.RaiseAndSetIfChanged(ref _is_checked, value);

            // Children are updated without their own events between FreezeEvent and ThawEvent.
            // After that, exactly one CreateEvent and one FilterChange call follow.
            _appEvents.FreezeEvent(_filterChangeEventName);
            foreach (var itemFilter in FilterItems)
            {
                itemFilter.SetIsChecketWithoutEvent(value ?? false);
            }
            _appEvents.ThawEvent(_filterChangeEventName);
            _appEvents.CreateEvent(_filterChangeEventName);
            _filterChangeable.FilterChange();
        }
    }

    string _name;
    public string Name
    {
        get
        {
            if (_type_filter == EFilterType.WorkTypes ||
                _type_filter == EFilterType.StatusSystems ||
                _type_filter == EFilterType.TypeDeleteReasons)
            {
                return _name;
            }
            else
            {
                // For the other filter types the count is shown, unless the group is unchecked and
                // GetAnyOtherSelectedFilterItem reports some child as selected. Example: "Urgent"
                // with count 5 gives "Urgent (5)" when checked or partial, and "Urgent" when
                // unchecked with such a child.
                return _name + (IsChecked == false ? (FilterItems.Any(w => _filterChangeable.GetAnyOtherSelectedFilterItem(w.ID, w.TypeFilter)) ? "" : " (" + _count + ")") : " (" + _count + ")");
            }
        }
    }

    EFilterType _type_filter;
    public EFilterType TypeFilter
    {
        get => _type_filter;
        set => this.RaiseAndSetIfChanged(ref _type_filter, value);
    }

    bool _isOpened = false;
    public bool IsOpened
    {
        get => _isOpened;
        set => this.RaiseAndSetIfChanged(ref _isOpened, value);
    }

    string _filter;
    public string Filter
    {
        get => _filter;
        set => this.RaiseAndSetIfChanged(ref _filter, value);
    }

    /// <summary>
    /// Устанавливает состояние чекбокса без событий
    /// </summary>
    /// <param name="value"></param>
    public void SetIsCheckedWithoutEvents(bool? value)
    {
        // The notification is raised under the name SetIsCheckedWithoutEvents instead of
        // IsChecked, so bindings on IsChecked are not told. Children are left untouched.
        this.RaiseAndSetIfChanged(ref _is_checked, value, "SetIsCheckedWithoutEvents");
    }

    /// <summary>
    /// Обработчик события статуса элемента сгруппированного фильтра
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public virtual void ChildItemCheckedStatusChangedHandler(object? sender, EventArgs e)
    {
        var any = FilterItems.Any(w => w.IsChecked == true);

        // All children checked gives true, some gives null, and none gives false. An empty group
        // counts as all checked, because All is true on an empty sequence. The field is written
        // directly so that the setter's cascade back to the children does not run.
        if (FilterItems.All(w => w.IsChecked == true))
            _is_checked = true;
        else if (any)
            _is_checked = null;
        else
            _is_checked = false;

        this.RaisePropertyChanged(nameof(IsChecked));
    }


    /// <summary>
    /// A Reset, such as from Clear, carries no old items, so the tracked children are detached there.
    /// </summary>
    private void FilterItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var itm in _subscribedItems)
            {
                itm.OnCheckedStatusChanged -= ChildItemCheckedStatusChangedHandler;
            }
            _subscribedItems.Clear();
        }
        // A Replace supplies both old and new items, so each list is handled on its own.
        if (e.OldItems != null)
        {
            foreach (FilterItemM itm in e.OldItems)
            {
                itm.OnCheckedStatusChanged -= ChildItemCheckedStatusChangedHandler;
                _subscribedItems.Remove(itm);
            }
        }
        if (e.NewItems != null)
        {
            foreach (FilterItemM itm in e.NewItems)
            {
                itm.OnCheckedStatusChanged += ChildItemCheckedStatusChangedHandler;
                _subscribedItems.Add(itm);
            }
        }
    }

    public void Dispose()
    {
        if (FilterItems != null)
        {
            foreach (var itm in FilterItems)
            {
                itm.OnCheckedStatusChanged -= ChildItemCheckedStatusChangedHandler;
            }
        }
    }

    /// <summary>
    /// Фильтрация подэлементов
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    private IEnumerable<FilterItemM> Find(string filter)
    {
        // Matching is a case-insensitive substring test using ToLower. A null or empty filter
        // matches every child whose OriginalName is not null, and " Ab ", after the trim upstream,
        // matches "CAB". The Where is deferred, so the results reflect the collection when it is
        // enumerated.
        return FilterItems.Where(w => w.OriginalName?.ToLower().Contains(filter?.ToLower() ?? string.Empty) == true);
    }
}
