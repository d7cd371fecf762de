/*
 * Names the months with NotSet first, so January is 1 and December is 12, matching calendar month
 * numbers.
 */
namespace IxleZo.Schedules.ViewModels
{
    public enum Month
    {
        NotSet,
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
