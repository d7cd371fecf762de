/*
 * Rebuilds the related-table tabs of this task-editing control whenever its data context changes.
 * Old tabs are found by their "relatedTables" tag and removed, then one tab per table of the view
 * model is added, rendered with the control's first data template and bound to that table's
 * IsSelected value.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using IxleZo.Controls.Combobox;
using IxleZo.TaskEdit.ViewModels;
using IxleZo.TaskEdit.Models;
using System;
using System.Linq;
using NLog;
using System.Collections.Generic;
using System.Xml.Linq;
using DynamicData;
using DynamicData.Binding;

namespace IxleZo.TaskEdit.Views;

public partial class TaskEditUcV : UserControl
{
    public TaskEditUcV()
    {
        this.InitializeComponent();
        // Handling this event rebuilds the tabs for every view model assigned, not only the first.
        DataContextChanged += TaskEditVM_DataContextChanged;
    }

    private void TaskEditVM_DataContextChanged(object? sender, EventArgs e)
    {
        if (this.DataContext is TaskEditVM VM)
        {
            ItemCollection itemCollection = this.tabcontrol.Items;
            // delete all relatedtablestabs
            foreach (var tab in itemCollection.OfType<TabItem>()
                .Where(tab => tab.Tag?.ToString() == "relatedTables").ToList())
            {
                // The matches are copied with ToList first, so removing tabs does not disturb the
                // enumeration.
                itemCollection.Remove(tab);
            }
            // generate new ones
            if (VM.RelatedTablesDataVM != null 
                && VM.RelatedTablesDataVM.Tables.Any())
            {
                // FirstOrDefault gives null when the control defines no data templates.
                var template = this.DataTemplates.FirstOrDefault();

                foreach (RelatedTableDataM tableM in VM.RelatedTablesDataVM.Tables)
                {
                    TabItem tabItem = new TabItem()
                    {
                        Header = tableM.WindowTitle,
                        Content = tableM,
                        ContentTemplate = template!,
                        Tag = "relatedTables"
                    };
                    // Default mode takes the binding direction registered for TabItem's IsSelected
                    // property.
                    tabItem.Bind(TabItem.IsSelectedProperty, new Binding()
                    {
                        Source = tableM,
                        Path = "IsSelected",
                        Mode = BindingMode.Default
                    });
                    itemCollection.Add(tabItem);
                }
            }
        }
    }
}
