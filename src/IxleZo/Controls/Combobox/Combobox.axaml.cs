/*
 * Provides a templated drop-down selection control with text search. Opening the drop-down copies
 * at most 100 items from Items into InnerItems for the popup list and shows the full item count.
 * Setting SearchText starts a 200 ms dispatcher timer whose tick filters Items, then refreshes the
 * list and the count. Picking an entry in the list copies it into the content presenter and
 * SelectedItem, closes the popup and clears the search. OnPropertyChanged keeps the list
 * selection, the presenter content and the clear button in step when SelectedItem changes from
 * outside. The template parts and the timer are created in OnApplyTemplate, so the handlers and
 * the SearchText setter rely on the template having been applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IxleZo.Controls.Combobox;
[TemplatePart("PART_ListBox", typeof(ListBox))]
[TemplatePart("PART_DropDownButton", typeof(ToggleButton))]
[TemplatePart("PATH_RemoveIcon", typeof(Button))]
[TemplatePart("PATH_ContentPresenter", typeof(ContentControl))]
[TemplatePart("PART_Popup", typeof(Popup))]
[TemplatePart("PATH_SearchTextBox", typeof(TextBox))]
[TemplatePart("PATH_ItemsCountTextBlock", typeof(TextBlock))]
public class Combobox : SelectingItemsControl
{
    #region Fileds
    /// <summary>
    /// Limits only what the list receives, not the count shown. With 250 matches, the count text
    /// reads "250" but the list holds the first 100.
    /// </summary>
    private const int MAX_ITEMS_COUNT = 100;
    private bool _isClearButtonEnabled = true;
    private ToggleButton _dropDownButton;
    private ListBox _itemsPresenter;
    private ContentControl _contentControl;
    private Button _removeIconButton;
    private Popup _popup;
    private TextBox _searchTextBox;
    private TextBlock _itemsCountTextBlock;

    private string _searchText;
    private DispatcherTimer _timer;
    /// <summary>
    /// The slice of Items shown in the popup. It is filled by AddItems and Timer_Tick, and each
    /// value it receives is at most MAX_ITEMS_COUNT long.
    /// </summary>
    private IEnumerable _innerItems;
    private string _orderBy;
    #endregion
    #region Dependency Properties 
    public static readonly DirectProperty<Combobox, bool> IsClearButtonEnabledProperty =
                AvaloniaProperty.RegisterDirect<Combobox, bool>(
                                nameof(IsClearButtonEnabled),
                                w => w.IsClearButtonEnabled,
                                (w, v) => w.IsClearButtonEnabled = v,
                                defaultBindingMode: BindingMode.OneWayToSource);
    public bool IsClearButtonEnabled
    {
        get => _isClearButtonEnabled;
        set => SetAndRaise(IsClearButtonEnabledProperty, ref _isClearButtonEnabled, value);
    }

    public static readonly DirectProperty<Combobox, string> SearchTextProperty =
                AvaloniaProperty.RegisterDirect<Combobox, string>(
                                nameof(SearchText),
                                w => w.SearchText,
                                (w, v) => w.SearchText = v,
                                defaultBindingMode: BindingMode.OneWayToSource);
    public string SearchText
    {
        get => _searchText;
        set
        {
            SetAndRaise(SearchTextProperty, ref _searchText, value);
            // Filtering waits for the timer's tick rather than running on every assignment.
            // Timer_Tick stops the timer again, so each start produces a single refresh.
            _timer.Start();
        }
    }

    public static readonly DirectProperty<Combobox, IEnumerable> InnerItemsProperty =
                AvaloniaProperty.RegisterDirect<Combobox, IEnumerable>(
                                nameof(InnerItems),
                                w => w.InnerItems,
                                (w, v) => w.InnerItems = v,
                                defaultBindingMode: BindingMode.OneWayToSource);
    protected IEnumerable InnerItems
    {
        get => _innerItems;
        set => SetAndRaise(InnerItemsProperty, ref _innerItems, value);
    }

    #endregion

    #region Constructor
    public Combobox()
    {

    }


    #endregion

    #region Override  method
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        _itemsPresenter = e.NameScope.Find<ListBox>("PART_ListBox");
        if (_itemsPresenter is not null)
        {
            // The inner list takes this control's item container theme, so its entries are styled
            // the same way.
            _itemsPresenter.ItemContainerTheme = ItemContainerTheme;
        }
        _itemsPresenter.SelectionChanged += ItemsPresenter_SelectionChanged;

        _dropDownButton = e.NameScope.Find<ToggleButton>("PART_DropDownButton");
        _dropDownButton.Click += _dropDownButton_Click;

        _contentControl = e.NameScope.Find<ContentControl>("PATH_ContentPresenter");
        _removeIconButton = e.NameScope.Find<Button>("PATH_RemoveIcon");

        _popup = e.NameScope.Find<Popup>("PART_Popup");
        _popup.Closed += PopupClosed;
        _searchTextBox = e.NameScope.Find<TextBox>("PATH_SearchTextBox");
        _itemsCountTextBlock = e.NameScope.Find<TextBlock>("PATH_ItemsCountTextBlock");
        _timer = new DispatcherTimer()
        {
            Interval = new TimeSpan(0, 0, 0, 0, 200)
        };
        _timer.Tick += Timer_Tick;

        // The clear button appears only when clearing is enabled and an item is already selected.
        if (IsClearButtonEnabled)
        {
            _removeIconButton.IsVisible = SelectedItem is not null;
        }
        else
        {
            _removeIconButton.IsVisible = false;
        }

        _removeIconButton.Click += Button_Click;
        base.OnApplyTemplate(e);
    }
    private void PopupClosed(object sender, EventArgs e)
    {
        _dropDownButton.IsChecked = false;
    }

    private void AddItems()
    {
        // Items is non-generic, so it is cast to object to allow LINQ counting and paging.
        var items = Items.Cast<object>();
        _itemsCountTextBlock.Text = items.Count().ToString();
        InnerItems = items.Take(MAX_ITEMS_COUNT);
    }
    private void Timer_Tick(object sender, EventArgs e)
    {
        // A blank or whitespace-only search shows the unfiltered first 100 items and the total
        // count.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            var items = Items.Cast<object>();
            _itemsCountTextBlock.Text = items.Count().ToString();
            InnerItems = items.Take(MAX_ITEMS_COUNT);
            _timer.Stop();
            return;
        }
        // The filter is deferred, so Take and Count each run SearchItem over the whole collection.
        var searchItems = Items
            .Cast<object>()
            .Where(w => SearchItem(w));
        InnerItems = searchItems.Take(MAX_ITEMS_COUNT);
        _itemsCountTextBlock.Text = searchItems.Count().ToString();
        _timer.Stop();
    }
    private void _dropDownButton_Click(object? sender, RoutedEventArgs e)
    {
        // A click that arrives while the remove button holds focus does not open the popup.
        if (!_removeIconButton.IsFocused)
        {
            AddItems();
            _popup.IsOpen = true;
            // Clearing SearchText here also starts the timer, and its tick reloads the unfiltered
            // list once more.
            SearchText = null;
        }
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        SelectedItem = null;
        _contentControl.Content = null;
    }
    private void ItemsPresenter_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
        {
            var item = e.AddedItems[0];

            // Re-selecting the current item does nothing. This also stops the loop when the
            // assignments below raise SelectionChanged again.
            if (item == SelectedItem)
            {
                return;
            }
            // The presenter is set first, and SelectedItem and the list selection are then read
            // back from it, so all three hold the same object.
            _contentControl.Content = item;
            SelectedItem = _contentControl.Content;
            _itemsPresenter.SelectedItem = _contentControl.Content;
            _popup.IsOpen = false;
            SearchText = null;

        }
    }
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        try
        {
            // While _contentControl is null, meaning before the template is applied, both branches
            // are skipped and only the base handler runs.
            if (change.Property == SelectedItemProperty && change.NewValue == null && _contentControl != null)
            {
                _itemsPresenter.SelectedItem = null;
                _contentControl.Content = null;
                SelectedItem = null;
                if (IsClearButtonEnabled)
                {
                    _removeIconButton.IsVisible = false;
                }
            }
            if (change.Property == SelectedItemProperty && change.NewValue != null && _contentControl != null)
            {
                // An empty presenter takes the new value straight away. Otherwise the value is
                // compared with the presenter's current content first.
                if (_contentControl?.Content == null)
                {
                    _contentControl.Content = change.NewValue;
                    _itemsPresenter.SelectedItem = _contentControl.Content;
                    SelectedItem = _contentControl.Content;
                }
                else
                {
                    // Items count as the same when they are equal, so an equal item does not
                    // replace the content.
                    if (!Equals(_contentControl.Content, change.NewValue))
                    {
                        _contentControl.Content = change.NewValue;
                        _itemsPresenter.SelectedItem = _contentControl.Content;
                        SelectedItem = _contentControl.Content;
                    }
                }
                if (IsClearButtonEnabled)
                {
                    _removeIconButton.IsVisible = true;
                }
            }
            base.OnPropertyChanged(change);
        }
        catch (Exception ex)
        {

        }
    }
    #endregion
    /// <summary>
    /// Decides whether an item matches SearchText using ordinal, case-sensitive Contains. A search
    /// for "ab" matches "Cabin" but not "ABC".
    /// </summary>
    private bool SearchItem(object item)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }
        // Only properties carrying some custom attribute are considered. Among them, the marker is
        // recognised by its type name, not by its type.
        var searchProperty = item.GetType().GetProperties().Where(w => w.CustomAttributes.Any());
        if (searchProperty.Any())
        {
            foreach (var property in searchProperty)
            {
                foreach (var attribure in property.CustomAttributes.Where(w => w.AttributeType.Name == "SearchAttribure"))
                {
                    // The return sits inside the loop, so the first marked property alone decides
                    // the match and any other marked properties are ignored. A null value counts
                    // as no match.
                    return property.GetValue(item)?.ToString()?.Contains(SearchText) ?? false;
                }
            }
        }

        // Items with no marked property are matched on their ToString text instead.
        return item?.ToString()?.Contains(SearchText) ?? false;
    }
}

/// <summary>
/// A marker with no members that flags the property SearchItem should compare against the search
/// text.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal class SearchAttribure : Attribute
{


}
