/*
 * Builds in code one row for an attached object: a Border root holding a three-column Grid with a
 * detach button, a title link and a number box. Each control binds to the row's own DataContext,
 * the attached object, for Title and NumObj. Commands and the AllowAddNum flag come from the
 * DataContext of a Grid that encloses the row. The method only constructs and returns the tree, so
 * the caller must place it where such an enclosing Grid exists.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using ActiveMapLayersREST.Convert;
using ActiveMapLayersREST.Handlers;
using ActiveMapLayersREST.Registration;
using ActiveMapLayersREST.State;
using IxleZo.Controls;
using Classes;
using IxleZo.Draw;
using IxleZo.ViewModels;
using CerebellumLib.Utility;
using DesktopCoreLib.Controls;
using DesktopCoreLib;
using IxleZo.WindowCustomUtils;
using PluginBase;
using ActiveMapLayersREST.Dtos;
using ave = IxleZo.Controls.TaskList.Ave;
using Avalonia.Styling;
using DesktopCoreLib.Styling;
using DesktopCoreLib.Styling.Themes;
using CerebellumLib.Template.Adapters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CerebellumLanguages.Core;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using CerebellumLib.Template.Adapters.Column;
using CerebellumLib.Template;
using ActiveMapLayersREST.Layers;
using IxleZo.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace IxleZo;

public partial class App : Application
{
    internal Control BuildAttachedObjectRow()
    {
        // A new scope on each call keeps the names registered below resolvable inside this row
        // alone, so repeated rows do not clash.
        var nameScope = new NameScope();

        var rowItem = new Border { Name = "rowItem" };
        nameScope.Register("rowItem", rowItem);
        NameScope.SetNameScope(rowItem, nameScope);

        var rowGrid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column gives the title whatever width the auto-sized detach and number columns
        // leave.
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowItem.Child = rowGrid;

        // Detach button
        var detachHost = new Grid
        {
            Margin = new Thickness(0, 0, 3, 0),
            Height = 17,
            Width = 17
        };
        Grid.SetColumn(detachHost, 0);
        rowGrid.Children.Add(detachHost);

        var unattachBtn = new Button
        {
            Name = "UnattachBtn",
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Height = 17,
            Width = 17
        };
        nameScope.Register("UnattachBtn", unattachBtn);
        detachHost.Children.Add(unattachBtn);
        // Level 2 counts detachHost and rowGrid as Grid ancestors 0 and 1, so it reaches the same
        // enclosing Grid that titleBtn reaches with level 1.
        unattachBtn.Bind(Button.CommandProperty, new Binding("$parent[Grid;2].DataContext.DetachCmd"));
        // An empty binding passes the row's own DataContext, so DetachCmd learns which object to
        // detach.
        unattachBtn.Bind(Button.CommandParameterProperty, new Binding());

        var iconCanvas = new Canvas
        {
            Height = 13,
            Width = 13,
            Margin = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The tooltip reads the "Detach" entry through the indexer of the LocalizationService
        // resource, found from this App.
        iconCanvas.Bind(ToolTip.TipProperty, new Binding
        {
            Source = this.FindResource("LocalizationService"),
            Mode = BindingMode.OneWay,
            Path = "[Detach]"
        });
        unattachBtn.Content = iconCanvas;

        var crossIcon = new Avalonia.Controls.Shapes.Path
        {
            Height = 13,
            Width = 13,
            Fill = new ImmutableSolidColorBrush(0xFFD3D3D3u),
            Stroke = new ImmutableSolidColorBrush(0xFF696969u),
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            Data = Geometry.Parse("M11.383 13.644A1.03 1.03 0 0 1 9.928 15.1L6 11.172 2.072 15.1a1.03 1.03 0 1 1-1.455-1.456l3.928-3.928L.617                                                      5.79a1.03 1.03 0 1 1 1.455-1.456L6 8.261l3.928-3.928a1.03 1.03 0 0 1 1.455 1.456L7.455 9.716z")
        };
        iconCanvas.Children.Add(crossIcon);

        // Title link
        var titleBtn = new Button
        {
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFF808080u),
            Foreground = new ImmutableSolidColorBrush(0xFF808080u)
        };
        titleBtn.Classes.Add("link");
        Grid.SetColumn(titleBtn, 1);
        titleBtn.Bind(ToolTip.TipProperty, new Binding("Title"));
        titleBtn.Bind(Button.CommandProperty, new Binding("$parent[Grid;1].DataContext.OpenCmd"));
        // As with the detach button, OpenCmd receives the row's object as its parameter.
        titleBtn.Bind(Button.CommandParameterProperty, new Binding());
        rowGrid.Children.Add(titleBtn);

        var titleText = new TextBlock
        {
            TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.WrapWithOverflow
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });
        titleBtn.Content = titleText;

        // Number field
        var numBox = new TextBox
        {
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 40,
            MaxWidth = 80,
            Background = new ImmutableSolidColorBrush(0xFFFFFFFFu)
        };
        Grid.SetColumn(numBox, 2);
        // TextBox.Text binds two-way by default, so edits are written back to NumObj.
        numBox.Bind(TextBox.TextProperty, new Binding("NumObj"));
        // The number box appears only when the enclosing DataContext's CustomField allows adding a
        // number.
        numBox.Bind(Visual.IsVisibleProperty, new Binding("$parent[Grid;1].DataContext.CustomField.AllowAddNum"));
        rowGrid.Children.Add(numBox);

        return rowItem;
    }
}
