/*
 * Defines a user control whose layout comes from its paired XAML, loaded when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;
using Avalonia.Controls.Platform;
using Avalonia;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.Intrinsics;
using System.Diagnostics.Metrics;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Mapsui.Layers;
using Mapsui.Tiling;
using BruTile.Predefined;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Widgets.InfoWidgets;
using Mapsui;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System.Reactive;
using System.Windows;
using ReactiveUI;

namespace IxleZo.Controls;

public partial class ListCoordXCtrl : UserControl
{
    public ListCoordXCtrl()
    {
        // Loads the XAML layout; child controls exist only after this call returns.
        this.InitializeComponent();
    }
}
