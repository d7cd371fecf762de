using CerebellumRestLib.Models.Enums;
using System.Linq;

namespace IxleZo.TaskCreation.ViewModels;

partial class TaskCreationMetadataVM
{
    /// <summary>
    /// Users of the cluster-wide roles create tasks for any organisation, so they must name the
    /// creator organisation themselves.
    /// </summary>
    public bool IsGlobalUser => _currentUserProvider.GetCurrentUser().Role is UserRole.Administrator or UserRole.Manager;

    /// <summary>
    /// A contract can be chosen once a work type is chosen and there is a contract to choose.
    /// </summary>
    public bool IsEnabledContract => SelectedWorkType is not null && Contracts.Any();
}
