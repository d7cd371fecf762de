/*
 * Avalonia user control whose constructor builds its layout via InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.LayersDataEdit.Views;

public partial class LayerObjectTasksV : UserControl
{
    public LayerObjectTasksV()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips BuildLayout entirely.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            BuildLayout();
    }
}
