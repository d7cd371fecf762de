namespace IxleZo.Schedules.Models;

/// <summary>
/// Статистика по статусу
/// </summary>
internal class ScheduleStatM(ScheduleStatus stat, int count)
{
    /// <summary>
    /// Gets статус
    /// </summary>
    public ScheduleStatus Stat { get; private set; } = stat;

    /// <summary>
    /// Gets количество
    /// </summary>
    public int Count { get; private set; } = count;
}
