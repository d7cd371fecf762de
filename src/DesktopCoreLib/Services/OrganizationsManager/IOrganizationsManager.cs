/*
 * Sets organization availability for a selected work type, either across a collection of
 * OrganisationVM or for a single OrgM.
 */
using System.Collections.Generic;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Domain.Tasks.Models;

namespace DesktopCoreLib.Services.OrganizationsManager
{
    public interface IOrganizationsManager
    {
        void SetOrganisationsAvailability(WorkTypeM selectedWorkType, IEnumerable<OrganisationVM> organisation);

        /// <summary>
        /// The single-organization overload returns a bool.
        /// </summary>
        bool SetOrganisationAvailability(WorkTypeM selectedWorkType, OrgM organisation);
    }
}
