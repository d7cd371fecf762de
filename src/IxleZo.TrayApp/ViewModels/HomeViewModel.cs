/*
 * The Home screen: the app's name and description, the account it runs under, the API address a
 * module reports, the status lines modules contribute and their action buttons. Modules are found
 * by the contributor interfaces they implement; their Changed events refresh what Home shows.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleZo.Abstractions;
using IxleZo.Services;

namespace IxleZo.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly IAccountSession _session;
    private readonly IApiEndpointContributor? _endpoint;

    [ObservableProperty]
    private string _identityKind = string.Empty;

    [ObservableProperty]
    private string _apiBaseUrl = string.Empty;

    public HomeViewModel(AppIdentity identity, IReadOnlyList<IAppModule> modules, IAccountSession session)
    {
        _session = session;
        Name = identity.DisplayName;
        _endpoint = modules.OfType<IApiEndpointContributor>().FirstOrDefault();

        Notes = new ObservableCollection<HomeStatusItem>(modules.OfType<IHomeStatusContributor>()
            .Select(status =>
            {
                var item = new HomeStatusItem(status);
                status.Changed += (_, _) => Dispatcher.UIThread.Post(item.Refresh);
                return item;
            }));
        Actions = new ObservableCollection<HomeActionItem>(modules.OfType<IHomeActionContributor>()
            .Concat(modules.OfType<IHelpActionListContributor>().SelectMany(list => list.HelpActions))
            .Select(action => new HomeActionItem(action)));

        session.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        if (_endpoint is not null)
            _endpoint.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    public string Name { get; }
    public string Description => "Dictate into any application.";
    public string Summary =>
        "Press the push-to-talk hotkey to dictate straight into whichever application has focus. The app keeps running in the system tray.";

    public ObservableCollection<HomeStatusItem> Notes { get; }
    public bool HasNotes => Notes.Count > 0;
    public ObservableCollection<HomeActionItem> Actions { get; }
    public bool HasActions => Actions.Count > 0;

    public void Refresh()
    {
        IdentityKind = _session.IsAuthenticated ? "Portal account " + _session.Email : "Not signed in";
        ApiBaseUrl = string.IsNullOrWhiteSpace(_endpoint?.BaseUrl) ? "not configured" : _endpoint!.BaseUrl;
        foreach (var action in Actions)
            action.Refresh();
    }
}

/// <summary>One status line on Home, read from a module.</summary>
public sealed partial class HomeStatusItem : ObservableObject
{
    private readonly IHomeStatusContributor _status;

    [ObservableProperty]
    private string _text;

    public HomeStatusItem(IHomeStatusContributor status)
    {
        _status = status;
        _text = status.Value;
    }

    public string Label => _status.Label;

    public void Refresh() => Text = _status.Value;
}

/// <summary>One action button on Home; a module without an icon kind gets the default.</summary>
public sealed partial class HomeActionItem : ObservableObject
{
    private readonly IHomeActionContributor _action;

    [ObservableProperty]
    private bool _isEnabled;

    public HomeActionItem(IHomeActionContributor action)
    {
        _action = action;
        _isEnabled = action.IsEnabled;
        Command = new RelayCommand(action.Invoke);
    }

    public string Label => _action.Title;
    public string Icon => _action.IconKind ?? "arrow-right-01";
    public IRelayCommand Command { get; }

    public void Refresh() => IsEnabled = _action.IsEnabled;
}
