/*
 * A calendar day cell that shows how many timetable items fall in each schedule status and reports
 * clicks on its date. SetStat rebuilds Stats from a TimetableStat: for each ScheduleStatus value
 * it reads the int property with the same name by reflection and folds a few extra counters into
 * three of the statuses. ClearStat empties the list. The select command passes the date to the
 * callback given to the constructor, but only when TrueMonth is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia.Media;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using DesktopCoreLib.Models.Schedule;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class DateSchedulesStatM : BaseDateM
{
    #region seld

    /// <summary>
    /// Callback from the owner, run with this cell's Date when the cell is selected.
    /// </summary>
    private readonly Action<DateTime> _changeDateSelected;

    #endregion

    /// <inheritdoc />
    public DateSchedulesStatM(
        int month,
        DateTime date,
        Action<DateTime> changeDateSelected) : base(month, date, true)
    {
        _changeDateSelected = changeDateSelected;
        Stats = new ObservableCollection<ScheduleStatM>();
    }

    #region static

    private static Brush _transporent = new SolidColorBrush(Colors.Transparent);
    private static Brush _gray = new SolidColorBrush(Color.FromArgb(50, 85, 85, 85));

    #endregion

    #region prop

    /// <summary>
    /// Cells with TrueMonth unset get a translucent gray background; all others stay transparent.
    /// </summary>
    public Brush BackgroundBrush => TrueMonth ? _transporent : _gray;

    public ObservableCollection<ScheduleStatM> Stats { get; }

    public void SetStat(TimetableStat stats)
    {
        Stats.Clear();

        // Each ScheduleStatus name is read as an int property of TimetableStat.
        foreach (ScheduleStatus scheduleStatus in (ScheduleStatus[])Enum.GetValues(typeof(ScheduleStatus)))
        {
            // Example: for New it reads stats.New and then adds stats.Missed, so New 3 with Missed
            // 2 shows as 5.
            var val = GetPropertyValue<int>(stats, scheduleStatus.ToString());

            switch (scheduleStatus)
            {
                case ScheduleStatus.New:
                    val += stats.Missed;
                    break;

                case ScheduleStatus.Started:
                    val += stats.WorkingNotExpired;
                    break;

                case ScheduleStatus.Checked:
                    val += stats.DoneExpired;
                    break;
            }


            // Statuses whose total is zero are left out, so Stats holds only nonzero entries, in
            // enum order.
            if (val > 0)
            {
                Stats.Add(new ScheduleStatM(scheduleStatus, val));
            }
        }


        this.RaisePropertyChanged(nameof(Stats));
    }

    public void ClearStat()
    {
        Stats.Clear();
        this.RaisePropertyChanged(nameof(Stats));
    }

    #endregion

    #region Cmd

    private ReactiveCommand<Unit, Unit>? _selectCmd;
    public ReactiveCommand<Unit, Unit> SelectCmd => _selectCmd ??= ReactiveCommand.Create(() => Select());

    private void Select()
    {
        // Selecting a cell that has TrueMonth unset does nothing.
        if (TrueMonth) _changeDateSelected?.Invoke(Date);
    }

    #endregion

    #region private

    /// <summary>
    /// Reads a property by name; a status the stats have no count for (a filter status) counts 0.
    /// </summary>
    private T GetPropertyValue<T>(object obj, string propName)
    {
        return obj.GetType().GetProperty(propName)?.GetValue(obj, null) is T value ? value : default;
    }

    #endregion
}
