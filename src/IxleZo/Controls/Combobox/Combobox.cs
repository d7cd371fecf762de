/*
 * Provides a selecting items control that carries a two-way search text, an inner item list and an
 * inner selected item. The constructor watches the control's own property changes. When
 * InnerSelectedItem becomes null while PlacedOnTarget is true, it hands ResetInnerItems to the
 * localization service's TimerAsync, and ResetInnerItems clears the search and deselects the inner
 * items.
 */
using System;
using IxleZo.Services;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using IxleZo.ViewModels;

namespace IxleZo.Controls.Combobox;

public partial class Combobox : SelectingItemsControl
{
    /// <summary>
    /// Two-way by default, so user edits to SearchText flow back to a bound source without the
    /// binding naming a mode.
    /// </summary>
    public static readonly StyledProperty<string> SearchTextProperty =
        AvaloniaProperty.Register<Combobox, string>(nameof(SearchText), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<IEnumerable> InnerItemsProperty =
        AvaloniaProperty.Register<Combobox, IEnumerable>(nameof(InnerItems));

    public static readonly StyledProperty<object> InnerSelectedItemProperty =
        AvaloniaProperty.Register<Combobox, object>(nameof(InnerSelectedItem));

    private static bool _skipSelectionChanged;

    public string SearchText

    {
        get => GetValue(SearchTextProperty);
         set => SetValue(SearchTextProperty, value);
    }

    public IEnumerable InnerItems
    {
        get => GetValue(InnerItemsProperty);
         set => SetValue(InnerItemsProperty, value);
    }

    public object InnerSelectedItem
    {
        get => GetValue(InnerSelectedItemProperty);
        set => SetValue(InnerSelectedItemProperty, value);
    }

    public Combobox()
    {
        // The event args are dropped, so the handler gets only the sender.
        SelectionChanged += (sender, _) => SelectionChangedHandler(sender);

        this.PropertyChanged += (sender, args) =>
        {
            if (args.Property.Name == nameof(Items))
                _skipSelectionChanged = true;
            // The task from TimerAsync is discarded, so this handler does not wait for
            // ResetInnerItems to run.
            if (args.Property.Name == nameof(InnerSelectedItem) && ((Combobox)sender).InnerSelectedItem == null && PlacedOnTarget)
                _ = IxleZoEnvironment.LocalizationService.TimerAsync(nameof(ComboboxItemViewModel) + " - " + CultString.Cult,
                    500, ResetInnerItems);
        };
    }

    /// <summary>
    /// Styles match on Combobox, so derived types use the same theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Combobox);

    protected static void SelectionChangedHandler(object sender)
    {
    }

    private void ResetInnerItems()
    {
        SearchText = null;
        // A null InnerItems skips the loop, and only ComboboxItemViewModel items with IsSelected
        // true are changed.
        if (InnerItems != null)
            foreach (var item in InnerItems)
                if (item is ComboboxItemViewModel { IsSelected: true } comboboxItemViewModel)
                    comboboxItemViewModel.IsSelected = false;
    }
}
