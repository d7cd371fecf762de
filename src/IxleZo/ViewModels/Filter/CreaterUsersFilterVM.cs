/*
 * A filter view model that lists the given department users as PerformerM entries. Its selected
 * user raises change notifications.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels;
using ReactiveUI;

namespace IxleZo.ViewModels.Filter {
    internal class CreaterUsersFilterVM : ViewModelBase {
        private ObservableCollection<PerformerM> _createrUsers;
        private PerformerM _selectedUser;

        public CreaterUsersFilterVM(IEnumerable<DepUser> users) {
            FillCreatorUsers(users);
        }

        public PerformerM SelectedUser {
            get => _selectedUser;
            set => this.RaiseAndSetIfChanged(ref _selectedUser, value);
        }

        public ObservableCollection<PerformerM> CreaterUsers => _createrUsers;

        private void FillCreatorUsers(IEnumerable<DepUser> users) {
            // With null users the collection is never created, so CreaterUsers stays null rather
            // than empty.
            if (users == null) {
                return;
            }

            if (_createrUsers == null) {
                _createrUsers = new ObservableCollection<PerformerM>();
            }

            // Users are wrapped one by one in input order, and duplicates are kept.
            foreach (DepUser user in users) {
                _createrUsers.Add(new PerformerM(user));
            }
        }
    }
}
