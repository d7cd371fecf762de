/*
 * Holds the organisations offered as a creator filter and the one the user picks, for binding in a
 * view. The constructor fills the collection once, and selection changes notify bindings through
 * ReactiveUI.
 */
using CerebellumRestLib.Models;
using DesktopCoreLib.Models.TaskModels;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxleZo.ViewModels.Filter;

internal class OrganisationCreatorFilterVM : ViewModelBase
{
    public OrganisationCreatorFilterVM( IEnumerable<OrgM> organizations)
    {
        // The constructor copies the given organisations into a new observable collection, so a
        // null sequence throws here.
        _createrOrganizations = new ObservableCollection<OrgM>( organizations);
    }

    private ObservableCollection<OrgM> _createrOrganizations;
    private OrgM _selectedOrganization;

    public OrgM SelectedOrganization
    {
        get { return _selectedOrganization; }
        set
        {
            // RaiseAndSetIfChanged stores the value and raises change notification only when it
            // differs from the current selection.
            this.RaiseAndSetIfChanged( ref _selectedOrganization, value );
        }
    }

    public ObservableCollection<OrgM> CreaterOrganizations { get { return _createrOrganizations; } }
}
