using System.Linq;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.ChangeCluster.VM;
using IxleZo.Controls.ChangeCluster.Views;
using IxleZo.Services.ViewsService;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.SelectedCluster;

namespace IxleZo.Services.ChangeClusterServices;

/// <summary>
/// The cluster (server partition) the user works in: the request handler's current cluster,
/// chosen among the user's available clusters.
/// </summary>
internal class ChangeClusterServices : IChangeClusterServices
{
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IAppDictionariesService _appDictionariesService;
    private readonly ISelectedCluster _selectedCluster;
    private readonly IViewsService _viewsService;

    public ChangeClusterServices(ICurrentUserProvider currentUserProvider, IAppDictionariesService appDictionariesService,
        ISelectedCluster selectedCluster, IViewsService viewsService)
    {
        _currentUserProvider = currentUserProvider;
        _appDictionariesService = appDictionariesService;
        _selectedCluster = selectedCluster;
        _viewsService = viewsService;
    }

    public Cluster? Cluster => _selectedCluster.Cluster;

    /// <summary>
    /// Takes the request handler's current cluster, or the user's first one when it has none.
    /// </summary>
    public void SetLoadCluster()
    {
        var user = _currentUserProvider.GetCurrentUser();
        var clusterId = _currentUserProvider.GetRequestHandler().GetCurrentClusterId();
        var cluster = user.AvailableClusters?.FirstOrDefault(w => w.Id == clusterId) ?? user.AvailableClusters?.FirstOrDefault();
        if (cluster != null && cluster.Id != clusterId)
            _currentUserProvider.GetRequestHandler().SetCurrentClusterId(cluster.Id);
        ((ISetCluster)_selectedCluster).SetCluster(cluster);
    }

    /// <summary>
    /// The user's clusters are the loaded clusters the user's info names.
    /// </summary>
    public void ReloadUser()
    {
        var user = _currentUserProvider.GetCurrentUser();
        var userInfo = _appDictionariesService.GetCurrentUserInfo();
        if (userInfo?.AvailableClusters != null)
            user.AvailableClusters = userInfo.AvailableClusters;
    }

    public bool CanChangeCluster()
    {
        return _currentUserProvider.GetCurrentUser()?.AvailableClusters?.Count() > 1;
    }

    public async Task<bool> ChangeCluster()
    {
        if (!CanChangeCluster())
            return false;

        var user = _currentUserProvider.GetCurrentUser();
        var vm = new ChangeClusterVM(user, user.AvailableClusters)
        {
            SelectCluster = user.AvailableClusters.FirstOrDefault(w => w.Id == Cluster?.Id)
        };
        var view = new ChangeClusterV { DataContext = vm };
        var result = await view.ShowDialog<bool>(_viewsService.GetCurrentOwner());
        // The result comes inside the dialog's Apply command; the caller's reload runs after it.
        await Task.Yield();
        if (!result || vm.SelectCluster == null || vm.SelectCluster.Id == Cluster?.Id)
            return false;

        _currentUserProvider.GetRequestHandler().SetCurrentClusterId(vm.SelectCluster.Id);
        ((ISetCluster)_selectedCluster).SetCluster(vm.SelectCluster);
        return true;
    }
}
