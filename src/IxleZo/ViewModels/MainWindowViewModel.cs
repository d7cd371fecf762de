/*
 * Holds the services for the main window, passed in through the constructor: a logger factory, a
 * REST client provider and a page provider. The constructor keeps the two providers and makes a
 * logger; NameRegistry is a public settable string that starts as "Test".
 */
using Mapsui.Projections;
using LogServiceLib.Providers;
using DesktopCoreLib.Localization;
using DesktopCoreLib.Settings;
using System.Collections.Concurrent;
using System.Reflection;
using System.Net.Http;
using System.Reactive;
using Microsoft.Extensions.DependencyInjection;
using IxleZo.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;
using IxleZo.Contracts;
using IxleZo.Providers;
using Microsoft.Extensions.Logging;
using DynamicData;
using Avalonia.Remote.Protocol;
using DesktopCoreLib;
using DesktopCoreLib.Handlers;
using System.Runtime.CompilerServices;
using CerebellumRestLib;
using ProjNET.CoordinateSystems.Transformations;
using Avalonia;
using NLog.Fluent;
using Microsoft.Extensions.Configuration;
using Mapsui.Widgets;
using Avalonia.Controls.Shapes;
using ProjNET.Converters.WellKnownText;
using ProjNET.CoordinateSystems;
using System.Reflection.Emit;
using ReactiveUI;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DesktopCoreLib;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection.Extensions;
using IxleZo.Services;
using IxleZo.Contracts;
using Newtonsoft.Json.Linq;
using static IxleZo.ViewModels.ResultAppViewModel.ResultAppViewModelGridField;
using DynamicData.Binding;
using static CerebellumCoreBusinessLayerRegistry.RegistryParamsTable;
using static IxleZo.ViewModels.ResultAppViewModel;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace IxleZo.ViewModels
{
    public class MainWindowViewModel
    {
        private IRestClientProvider RestClientProvider { get; }
        private IPageProvider PageProvider { get; }
        private ILogger _l {  get; }
        /// <summary>
        /// Public and settable, so callers or bindings can replace the starting value "Test".
        /// </summary>
        public string NameRegistry { get; set; } = "Test";     

        /// <summary>
        /// The providers are stored without null checks.
        /// </summary>
        public MainWindowViewModel(
            ILoggerFactory loggerArg, 
            IRestClientProvider restClientProviderArg,
            IPageProvider pageProviderArg)
        {
            // The logger is named from the assembly's full name and the runtime type's full name,
            // so a subclass would log under its own type name.
            _l = loggerArg.CreateLogger(GetType().Assembly.FullName, GetType().FullName);
            RestClientProvider = restClientProviderArg;
            PageProvider = pageProviderArg;
        }

    }
}
