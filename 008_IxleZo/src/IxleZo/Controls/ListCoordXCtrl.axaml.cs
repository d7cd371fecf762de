using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using CerebellumLib.Template;
using CerebellumLib.Template.Webs;
using CerebellumLib.Array;
using Avalonia.Platform.Storage;
using CerebellumLib.Template.Adapters;
using CerebellumLib;
using System.Security.Cryptography;
using Avalonia.Controls.Platform;
using Avalonia;
using CerebellumLib.Geom;
using ActiveMapLayersREST.Convert;
using NUnit.Framework;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.Intrinsics;
using System.Diagnostics.Metrics;
using Avalonia.Controls.Primitives;
using DesktopCoreLib.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using DesktopCoreLib.WindowCustom;
using Mapsui.Layers;
using ActiveMapLayersREST.Layers;
using Mapsui.Tiling;
using BruTile.Predefined;
using static BruTile.Predefined.KnownSchemes;
using DotNut.Common;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Widgets.InfoWidgets;
using MapsuiLayerEdit.Widget;
using MapsuiLibrary.Editing;
using MapsuiLibrary.Lib;
using Mapsui;
using ActiveMapLayersREST.Dtos;
using ActiveMapLayersREST.State;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System.Reactive;
using System.Windows;
using CerebellumLib.Template.Adapters.Base;
using ReactiveUI;

namespace IxleZo.Controls;

public partial class ListCoordXCtrl : UserControl
{
    /// <summary>
    /// Builds the control from its XAML; the markup file under the same name supplies the layout,
    /// so any named element lookups only work after this call.
    /// </summary>
    public ListCoordXCtrl()
    {
        // Must run before anything touches child controls, otherwise named parts declared in the
        // markup are still unset.
        this.InitializeComponent();
    }
}
