/*
 * Decides which organisations can be chosen for a selected work type. A null work type, a null
 * AvailableOrganisationIds list or ForAll enables every organisation. Otherwise only organisations
 * whose Id is in the list are enabled. For example, ids {1, 2} without ForAll disable organisation
 * 3. The first method applies this to view models; the second returns it for one organisation.
 */
using System.Collections.Generic;
using System.Linq;
using DesktopCoreLib.Domain.Tasks.Models;
using DesktopCoreLib.Models.TaskModels;

namespace DesktopCoreLib.Services.OrganizationsManager
{
    public class OrganizationsManager : IOrganizationsManager
    {
        public void SetOrganisationsAvailability(WorkTypeM selectedWorkType, IEnumerable<OrganisationVM> organisation)
        {
            if (selectedWorkType?.AvailableOrganisationIds != null && !selectedWorkType.AvailableOrganisationIds.Any() && !selectedWorkType.ForAll)
            {
                foreach (var organizationSelectVm in organisation)
                {
                    organizationSelectVm.IsEnabled = false;
                }
            }

            var availableOrganisationIds = selectedWorkType?.AvailableOrganisationIds;
            var forAll = selectedWorkType?.ForAll ?? false;

            foreach (var organizationSelectVm in organisation)
            {
                organizationSelectVm.IsEnabled = availableOrganisationIds == null
                                                 || forAll
                                                 || availableOrganisationIds.Contains(organizationSelectVm.Organisation.Id);
            }
        }

        /// <summary>
        /// A null work type always allows the organisation. Otherwise the same three-way rule as
        /// above gives the answer.
        /// </summary>
        public bool SetOrganisationAvailability(WorkTypeM selectedWorkType, OrgM organisation)
        {
            if (selectedWorkType == null)
                return true;

            var availableOrganisationIds = selectedWorkType?.AvailableOrganisationIds;
            var forAll = selectedWorkType?.ForAll ?? false;

            return availableOrganisationIds == null
                   || forAll
                   || availableOrganisationIds.Contains(organisation.Id);
        }
    }
}
