/*
 * Builds a bindable list of PerformerM entries from department users and tracks the selected one.
 * The constructor fills the list once from the given users.
 */
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DesktopCoreLib.Domain.TaskFilter.Models
{
    public class CreaterUsersFilterVM: VMBase
    {
        private ObservableCollection<PerformerM> _createrUsers;
        private PerformerM _selectedUser;

        public CreaterUsersFilterVM(IEnumerable<DepUser> users)
        {
            FillCreatorUsers(users);
        }

        public PerformerM SelectedUser
        {
            get => _selectedUser;
            set => OnPropertyChanged(ref _selectedUser, value, () => SelectedUser);
        }

        public ObservableCollection<PerformerM> CreaterUsers
        {
            get => _createrUsers;
        }

        void FillCreatorUsers(IEnumerable<DepUser> users)
        {
            // On null input the collection is never created, so CreaterUsers stays null rather
            // than empty.
            if (users == null)
            {
                return;
            }

            // The lazy creation means a repeat call would append to the existing list. Only the
            // constructor calls this method here.
            if (_createrUsers == null)
            {
                _createrUsers = new ObservableCollection<PerformerM>();
            }

            foreach (var user in users)
            {
                _createrUsers.Add(new PerformerM(user));
            }
        }
    }
}
