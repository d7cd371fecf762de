/*
 * Reports whether tasks may be assigned to client organisations, using the configuration fetched
 * synchronously from the provider. A null anywhere along the settings chain gives false.
 */
using DesktopCoreLib.Services.CerebellumConfigurationProvider;

namespace DesktopCoreLib.Services.PublicOrgUseServices
{
    public class PublicOrgUseServices : IPublicOrgUseServices
    {
        private readonly ICerebellumConfigurationProvider _configurationProvider;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PublicOrgUseServices(ICerebellumConfigurationProvider configurationProvider)
        {
            _configurationProvider = configurationProvider;
        }

        public bool GetOrgAllowAssignTasks()
        {
            var config = _configurationProvider.GetCerebellumConfigSynchronously();

            return config?.PermissionsAndVisibility?.AllowAssignTasksToClientOrganizations?.On ?? false;
        }
    }
}
