/*
 * Wraps an organisation for the view. Its IsEnabled flag starts true and raises change
 * notifications when OrganizationsManager sets it.
 */
using IxleZo.Models.TaskModels;
using ReactiveUI;

namespace IxleZo.ViewModels {
    internal class OrganisationVM : ViewModelBase {
        private bool _isEnabled = true;

        public OrganisationVM(OrgM organisation) {
            Organisation = organisation;
        }

        public int Id => Organisation.Id;

        public OrgM Organisation { get; }

        public bool IsEnabled {
            get => _isEnabled;
            set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
        }

        /// <summary>
        /// Shows the organisation's name.
        /// </summary>
        public override string ToString() => Organisation.OrgName;
    }
}
