using System.Linq;

namespace IxleZo.Schedules.ExcelServices.Import.VM
{
    internal partial class ScheduleImportVM
    {
        /// <summary>
        /// A contract can be chosen when there are active contracts; choosing one locks the organization (CanEditOrg).
        /// </summary>
        public bool IsEnabledContract => Contracts.Any();
    }
}
