/*
 * Wraps an organisation model with a bindable enabled flag that starts true. Id and the display
 * text read straight through to the wrapped OrgM, so a null organisation makes both throw.
 */
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Tasks.Models
{
    public class OrganisationVM: VMBase
    {
        private bool _isEnabled = true;

        public OrganisationVM(OrgM organisation)
        {
            Organisation = organisation;
        }

        public int Id
        {
            get { return Organisation.Id; }
        }

        public OrgM Organisation { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => OnPropertyChanged(ref _isEnabled, value, () => IsEnabled);
        }

        public override string ToString()
        {
            return Organisation.OrgName;
        }
    }
}
