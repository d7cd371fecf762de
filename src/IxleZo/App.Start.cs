using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CerebellumRestLib.Models.Events;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.LocalizationService.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo;

/// <summary>
/// The pieces of App that its start calls: the XAML loader, the plug-ins folder, the last
/// localization fallback and the expired-token handler.
/// </summary>
public partial class App
{
    /// <summary>The program's services, as InitializeServices built them.</summary>
    internal IServiceProvider Services => _serviceProvider;

    /// <summary>
    /// Loads App.axaml into this application (the XAML loader's populate; the XAML compiler turns
    /// this call into the generated one, so it stays a direct call on this) and puts the services
    /// the markup looks up by key into the resources.
    /// </summary>
    private void LoadXamlAndResources(App app)
    {
        AvaloniaXamlLoader.Load(this);
        app.Resources["LocalizationService"] = _serviceProvider.GetRequiredService<ILocalizationService>();
        app.AddIconsAndTemplates();
    }

    /// <summary>
    /// Plug-ins are downloaded into and loaded from this folder under the data path.
    /// </summary>
    private string GetPluginsFolder()
    {
        return Path.GetFullPath(Path.Combine(_appSettings.DataPath, "Plugins"));
    }

    /// <summary>
    /// The last fallback of the localization: a key found in none of the current and default
    /// languages is taken from any other language file shipped.
    /// </summary>
    private void SetResourceLocalizationValues()
    {
        var values = new Dictionary<string, string>();
        if (Directory.Exists("./Localization"))
        {
            var serializer = new XmlSerializer(typeof(Root));
            foreach (var file in Directory.GetFiles("./Localization", "*.lang"))
            {
                using var reader = new StreamReader(file);
                var root = (Root)serializer.Deserialize(reader);
                foreach (var data in root.Data)
                    values.TryAdd(data.Name, data.Value);
            }
        }
        LocalizationService.SetResourseLocalizationValues(values);
    }

    /// <summary>
    /// The task server refused the session's token: the user is told and the program ends, so
    /// the next start signs in again.
    /// </summary>
    private async Task CurrentUserProviderTokenObsoletedHandler(object sender, TokenObsoletedEventArgs e)
    {
        _appLogger?.LogWarning($"Token obsoleted for {e.Login}");
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var ls = _serviceProvider.GetRequiredService<ILocalizationService>();
            await _serviceProvider.GetRequiredService<IDialogOpenService>().Show(ls["TokenObsoleted"], ls["Error"],
                EMessageBoxButton.OK, EMessageBoxImage.Warning, _mainWindow);
            (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(1);
        });
    }
}
