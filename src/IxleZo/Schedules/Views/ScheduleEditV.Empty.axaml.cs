using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CerebellumRestLib.Interface;
using CerebellumRestLib.WS;
using IxleZo.Maps.ViewModels;
using IxleZo.Maps.Views;
using IxleZo.MessageBoxService;
using IxleZo.Pdf.Views;
using IxleZo.Schedules.ViewModels;
using IxleZo.Services.Logger.Interface;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.DateHelper.Modells;
using Mapsui.Projections;
using Mapsui;
using PluginBase.VM;
using ReactiveRestServiceLib.Static_Service;
using ReactiveUI;
using SchedulesLib;
using IxleZo.Baseforms.Classes;
using IxleZo.VectorLayerTimeFilter.Interface;
using PluginPID;
using PluginLog.M;
using IxleZo.Services.LoopLocker.Class;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleEditV : Window, IWindowOwner
    {
    }
}
