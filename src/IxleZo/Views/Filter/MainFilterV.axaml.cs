/*
 * Backs an Avalonia user control whose layout is declared in markup, and its constructor only
 * loads that markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IxleZo.i18n;
using IxleZo.ViewModels.Style;
using IxleZo.Views.PopUp;
using DesktopCoreLib;
using DesktopCoreLib.Const;
using DesktopCoreLib.DataObjLib;
using DesktopCoreLib.Util;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.Enums;
using static IxleZo.ViewModels.AppState;
// ReSharper disable InconsistentNaming

namespace IxleZo.Views.Filter
{
    public partial class MainFilterV : UserControl
    {
        public MainFilterV()
        {
            // Builds the control tree from the paired .axaml file, so named child controls can be
            // reached only after this call returns.
            InitializeComponent();
        }

    }
}
