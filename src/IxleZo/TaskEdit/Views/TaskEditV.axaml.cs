/*
 * Builds the task editing window, and each time its data context becomes a TaskEditVM it rebuilds
 * one extra tab per related table. Tabs added earlier carry a "relatedTables" tag and are removed
 * first, so repeated context changes don't pile up duplicates. Each new tab shows its table
 * through the window's first data template.
 */
using Avalonia.Controls;
using Avalonia.Data;
using IxleZo.Interfaces;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.Models;
using IxleZo.TaskEdit.ViewModels;
using System;
using System.Linq;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditV : Window, IWindowOwner, IWinCloseable
    {
        public TaskEditV()
        {
            InitializeComponent();

            // Rebuilding on every DataContext assignment, not once here, keeps the related-table
            // tabs matching whichever view model is set later.
            DataContextChanged += TaskEditVM_DataContextChanged;

            Icon = new WindowIcon(App.BrandProperties.AppIcon);
        }

        public Window GetWindow()
        {
            return this;
        }

        private void TaskEditVM_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is TaskEditVM vm)
            {
                var items = tabcontrol.Items;

                // ToList snapshots the matches so removing tabs doesn't disturb the enumeration.
                foreach (var tab in items.OfType<TabItem>().Where(tab => tab.Tag?.ToString() == "relatedTables").ToList())
                {
                    items.Remove(tab);
                }

                if (vm.RelatedTablesDataVM is not null && vm.RelatedTablesDataVM.Tables.Any())
                {
                    // With no data templates defined this is null, and the tabs get no content
                    // template.
                    var template = DataTemplates.FirstOrDefault();

                    foreach (var table in vm.RelatedTablesDataVM.Tables)
                    {
                        var tabItem = new TabItem
                        {
                            Header = table.WindowTitle,
                            Content = table,
                            ContentTemplate = template,
                            Tag = "relatedTables",
                        };

                        // The binding's source is the table itself, not the tab's DataContext, and
                        // it uses the property's default binding mode.
                        tabItem.Bind(TabItem.IsSelectedProperty, new Binding(nameof(table.IsSelected)) { Source = table, Mode = BindingMode.Default });

                        items.Add(tabItem);
                    }
                }
            }
        }
    }
}
