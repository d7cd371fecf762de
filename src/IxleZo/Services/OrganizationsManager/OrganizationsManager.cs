/*
 * Decides which organisations may be chosen for a selected work type. With no work type, a null id
 * list or ForAll set, every organisation is allowed; otherwise only those whose Id is in
 * AvailableOrganisationIds are allowed.
 */
using System.Linq;
using IxleZo.Models.TaskModels;
using IxleZo.ViewModels;

namespace IxleZo.Services.OrganizationsManager {
    class OrganizationsManager : IOrganizationsManager {

        /// <inheritdoc/>
        public void SetOrganisationsAvailability(WorkTypeM selectedWorkType, System.Collections.Generic.IEnumerable<OrganisationVM> organisation) {
            // An id list that is empty or holds only zeros, with ForAll unset, disables every
            // organisation. For example, [0] turns them all off.
            if (selectedWorkType?.AvailableOrganisationIds != null && !selectedWorkType.AvailableOrganisationIds.Any(x => x != 0) && !selectedWorkType.ForAll) {
                // availableOrganisationsIds = [0] - disable all organisations
                foreach (OrganisationVM org in organisation) {
                    org.IsEnabled = false;
                }

                return;
            }

            var availableOrganisationsIds = selectedWorkType?.AvailableOrganisationIds;
            var forAll = selectedWorkType?.ForAll ?? false;
            foreach (OrganisationVM org in organisation) {
                org.IsEnabled = availableOrganisationsIds == null
                    || forAll
                    || availableOrganisationsIds.Contains(org.Organisation.Id);
            }
        }

        /// <inheritdoc/>
        public bool SetOrganisationAvailability(WorkTypeM selectedWorkType, OrgM organisation) {
            if (selectedWorkType is null) {
                // не выбран вид работ - доступны все
                return true;
            }
            var availableOrganisationsIds = selectedWorkType?.AvailableOrganisationIds;
            var forAll = selectedWorkType?.ForAll ?? false;
            // There is no all-zero branch here, unlike the collection overload. So [0] yields
            // false for each organisation except one whose Id is 0, and an empty list yields false
            // for all.
            return availableOrganisationsIds == null
                || forAll
                || availableOrganisationsIds.Contains(organisation.Id);
        }
    }
}
