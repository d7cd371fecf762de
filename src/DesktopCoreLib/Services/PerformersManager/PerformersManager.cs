/*
 * Decides which performers can be chosen for a selected work type by role. A null work type or
 * null AvailableRoleIds enables all performers. Otherwise a performer is enabled only when its
 * RoleId is in the list, so an empty list disables all of them. For example, roles {5} enable role
 * 5 and disable role 7. The second overload returns the same answer for one performer.
 */
using System.Collections.Generic;
using System.Linq;
using DesktopCoreLib.Domain.Tasks.Models;
using DesktopCoreLib.Models.TaskModels;

namespace DesktopCoreLib.Services.PerformersManager
{
    public class PerformersManager : IPerformersManager
    {
        public void SetPerformersAvailability(WorkTypeM selectedWorkType, IEnumerable<PerformerVM> performers)
        {
            if (selectedWorkType?.AvailableRoleIds != null && !selectedWorkType.AvailableRoleIds.Any())
            {
                foreach (var performerSelectVm in performers)
                {
                    performerSelectVm.IsEnabled = false;
                }
            }

            var availableRoleIds = selectedWorkType?.AvailableRoleIds;

            foreach (var performerSelectVm in performers)
            {
                performerSelectVm.IsEnabled = availableRoleIds == null || availableRoleIds.Contains(performerSelectVm.Performer.RoleId);
            }
        }

        public bool SetPerformersAvailability(WorkTypeM selectedWorkType, PerformerM performer)
        {
            if (selectedWorkType == null)
                return true;

            var availableRoleIds = selectedWorkType?.AvailableRoleIds;

            return availableRoleIds == null || availableRoleIds.Contains(performer.RoleId);
        }
    }
}
