/*
 * Pairs a schedule status with a count; both values are set only through the constructor.
 */
namespace DesktopCoreLib.Models.Schedule
{
  public class ScheduleStatM
  {
    public ScheduleStatM(ScheduleStatus stat, int count)
    {
      this.Stat = stat;
      this.Count = count;
    }

    public ScheduleStatus Stat { get; private set; }

    public int Count { get; private set; }
  }
}
