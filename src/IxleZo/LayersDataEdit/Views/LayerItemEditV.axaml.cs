/*
 * Window that builds its content from a LayerItemEditVM once one is set as DataContext: it places
 * the view model's map control in mapPanel and adds one tab per child view model. Dispose detaches
 * the DataContext handler.
 */
using Avalonia.Controls;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Services.WindowOwner;
using System;
using System.Linq;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerItemEditV : Window, IWindowOwner, IDisposable
    {
        public LayerItemEditV()
        {
            InitializeComponent();
            DataContextChanged += LayerItemEditV_DataContextChanged;

            Icon = new WindowIcon(App.BrandProperties.AppIcon);
        }
        private void LayerItemEditV_DataContextChanged(object sender, System.EventArgs e)
        {
            // Any other DataContext, including null, is ignored and leaves the panel and tabs as
            // they are.
            if (DataContext is not LayerItemEditVM viewModel)
            {
                return;
            }
            mapPanel.Children.Add(viewModel.MapControl);
            if (viewModel.ChildItemsVMs.Any())
            {
                var childs = tabcontrol.Items;
                // Every child tab is rendered with the window's first declared data template.
                var dataTemplate = DataTemplates.FirstOrDefault();
                foreach (var tab in viewModel.ChildItemsVMs.Select(item => new TabItem() { Header = item.TabHeader, Content = new ContentControl() { ContentTemplate = dataTemplate, Content = item } }))
                {
                    childs.Add(tab);
                }
            }
        }

        public Window GetWindow()
        {
            return this;
        }
        public void Dispose()
        {
            // Only detaches the handler; controls already added stay in place.
            this.DataContextChanged -= LayerItemEditV_DataContextChanged;
        }
    }
}
