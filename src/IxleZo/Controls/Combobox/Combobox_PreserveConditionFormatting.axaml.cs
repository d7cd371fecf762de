/*
 * Extends Combobox so that attaching to the logical tree wires its selection changes to the base
 * SelectionChangedHandler.
 */
using Avalonia;
using IxleZo.Services;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using IxleZo.ViewModels;

namespace IxleZo.Controls.Combobox;

public class Combobox_PreserveConditionFormatting : Combobox
{
    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);

        // Removing before adding keeps one subscription even if the control is attached again.
        SelectionChanged -= OnSelectionChanged;
        SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SelectionChangedHandler(sender);
    }
}
