/*
 * Sets performer availability for a selected work type, either across PerformerVM items or for one
 * PerformerM, which returns a bool.
 */
using System.Collections.Generic;
using DesktopCoreLib.Domain.Tasks.Models;
using DesktopCoreLib.Models.TaskModels;

namespace DesktopCoreLib.Services.PerformersManager
{
    public interface IPerformersManager
    {
        void SetPerformersAvailability(WorkTypeM selectedWorkType, IEnumerable<PerformerVM> performers);

        bool SetPerformersAvailability(WorkTypeM selectedWorkType, PerformerM performer);
    }
}
