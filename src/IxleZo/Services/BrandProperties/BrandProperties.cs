using System;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using IxleZo.Models.Settings;

namespace IxleZo.Services.BrandProperties;

/// <summary>
/// The program's brand: name, pictures and addresses. The log-service address comes from AppSettings.json.
/// </summary>
public class BrandProperties : IBrandProperties
{
    private readonly AppSettings _appSettings;

    public BrandProperties(AppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    private static Bitmap LoadAsset(string name) => new Bitmap(AssetLoader.Open(new Uri($"avares://IxleZo/Assets/{name}")));

    public Bitmap AboutLogoPicture => LoadAsset("icon.png");

    public string ProgramName => "IxleZo";

    public string ProgramDescription => "IxleZo";

    public string HelpUrl => _appSettings.HelpUrl;

    public bool ShowHelpMenu => !string.IsNullOrWhiteSpace(HelpUrl);

    public bool EnableNotification => true;

    public bool ShowVersionHistory => false;

    public bool NameInTitle => true;

    public Bitmap AuthLogoPicture => LoadAsset("icon.png");

    public Bitmap AppIcon => LoadAsset("icon.png");

    public string DefaultLang => "ru";

    public string StatsLogUrl => _appSettings.StatsLogUrl;
}
