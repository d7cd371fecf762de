/*
 * Reports, as a bool, whether the organization may assign tasks.
 */
namespace DesktopCoreLib.Services.PublicOrgUseServices
{
    public interface IPublicOrgUseServices
    {
        bool GetOrgAllowAssignTasks();
    }
}
