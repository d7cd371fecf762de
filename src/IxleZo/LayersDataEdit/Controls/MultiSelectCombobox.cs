using System;
using System.Collections;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace IxleZo.Controls.MultiSelectCombobox
{
    /// <summary>
    /// A combo box that picks several items: the chosen ones are shown with SelectedItemsTemplate,
    /// the drop-down lists ItemsSource with a check box each. Every change hands a new selection
    /// collection (of the bound collection's type) back through SelectedItems.
    /// </summary>
    public class MultiSelectCombobox : UserControl
    {
        public static readonly StyledProperty<IEnumerable> ItemsSourceProperty = AvaloniaProperty.Register<MultiSelectCombobox, IEnumerable>(nameof(ItemsSource));

        public static readonly StyledProperty<IList> SelectedItemsProperty = AvaloniaProperty.Register<MultiSelectCombobox, IList>(nameof(SelectedItems));

        private readonly ItemsControl _selected = new() { VerticalAlignment = VerticalAlignment.Center };
        private readonly ListBox _list = new() { SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle, MaxHeight = 250 };
        private bool _updating;

        public IEnumerable ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public IList SelectedItems { get => GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }

        public ScrollBarVisibility DropdownVerticalScrollBarVisibility
        {
            get => ScrollViewer.GetVerticalScrollBarVisibility(_list);
            set => ScrollViewer.SetVerticalScrollBarVisibility(_list, value);
        }

        public IDataTemplate SelectedItemsTemplate { get => _selected.ItemTemplate; set => _selected.ItemTemplate = value; }

        public ITemplate<Panel> DropdownItemPanelTemplate { get => _list.ItemsPanel; set => _list.ItemsPanel = value; }

        public MultiSelectCombobox()
        {
            _selected.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());
            var button = new Button { Content = "▾", VerticalAlignment = VerticalAlignment.Stretch, Flyout = new Flyout { Content = _list } };
            var panel = new DockPanel();
            DockPanel.SetDock(button, Dock.Right);
            panel.Children.Add(button);
            panel.Children.Add(new ScrollViewer { Content = _selected });
            Content = new Border { BorderThickness = new Thickness(1), BorderBrush = Avalonia.Media.Brushes.LightGray, Child = panel };

            _list.SelectionChanged += (_, _) =>
            {
                if (_updating || SelectedItems == null)
                    return;
                var selection = (IList)Activator.CreateInstance(SelectedItems.GetType());
                foreach (var item in ItemsSource?.Cast<object>().Where(_list.SelectedItems.Contains) ?? Enumerable.Empty<object>())
                    selection.Add(item);
                SelectedItems = selection;
            };
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != ItemsSourceProperty && change.Property != SelectedItemsProperty)
                return;
            _updating = true;
            _list.ItemsSource = ItemsSource;
            _list.SelectedItems?.Clear();
            foreach (var item in SelectedItems ?? Array.Empty<object>())
                _list.SelectedItems?.Add(item);
            _selected.ItemsSource = SelectedItems;
            _updating = false;
        }
    }
}
