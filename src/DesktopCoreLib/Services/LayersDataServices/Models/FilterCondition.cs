/*
 * Sets how filter conditions combine: AND is 0 and OR is 1.
 */
namespace DesktopCoreLib.Services.LayersDataServices.Models
{
    public enum FilterCondition
    {
        AND = 0,
        OR = 1
    }
}
