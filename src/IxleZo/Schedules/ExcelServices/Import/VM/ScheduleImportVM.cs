/*
 * View model for a dialog that gathers the shared settings for imported schedules (a title, an
 * organization, an optional contract, a review period and a date range) and turns them into a
 * TimetablesCreate in GetScheduleAdded. The constructor fills the contract and organization lists
 * from the dictionaries service, then preselects the organization whose Id matches the one passed
 * in. Changes to the name, organization, contract or period each call RaiseCanExecuteChanged on
 * ApplyCmd. Its CanApply check also sets ErrorList. Apply closes the window with true and CloseCmd
 * closes it with false.
 */
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Schedules.Models;
using IxleZo.Schedules.ViewModels;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;

namespace IxleZo.Schedules.ExcelServices.Import.VM
{
    internal partial class ScheduleImportVM : ViewModelBase
    {
        #region Fields

        private readonly IAppDictionariesService _dictionariesProvider;
        private readonly ILocalizationService _ls;
        private readonly User _user;
        private readonly ObservableCollection<Contract> _contracts;
        private readonly ObservableCollection<OrgM> _orgs;
        private readonly int _schedulesCount;
        /// <summary>
        /// Organization supplied by the caller; the constructor and CanApply both read its Id, so
        /// it must not be null.
        /// </summary>
        private readonly OrgM _tasksSelectedOrg;

        private string _name;
        private OrgM _selectedOrg;
        private Contract _selectedContract;
        private PeriodOfReviewM _periodOfReview;
        private CronDateGeneratorVM _cronDateGenerator;
        private RaisableRelayCommand _applyCmd;
        private ReactiveCommand<Window, Unit> _closeCmd;

        #endregion

        #region Construct

        public ScheduleImportVM(
            ICurrentUserProvider currentUserProvider,
            IAppDictionariesService dictionariesProvider,
            ILocalizationService ls,
            int schedulesCount,
            OrgM tasksSelectedOrg,
            string name)
        {
            _user = currentUserProvider.GetCurrentUser();
            _dictionariesProvider = dictionariesProvider;
            _ls = ls;

            _contracts = new ObservableCollection<Contract>();
            _orgs = new ObservableCollection<OrgM>();

            // ChangeAction is handed to the period model and re-evaluates ApplyCmd.
            PeriodOfReview = new PeriodOfReviewM(null, ChangeAction);
            CronDateGenerator = new CronDateGeneratorVM(null, null);

            _schedulesCount = schedulesCount;
            _tasksSelectedOrg = tasksSelectedOrg;

            // Both lists must be filled before SelectedOrg is looked up below, otherwise the
            // search over Orgs finds nothing and SelectedOrg stays null.
            LoadContracts();
            LoadOrgs();

            Name = name;

            // FirstOrDefault leaves SelectedOrg null when no loaded organization has the caller's
            // Id.
            SelectedOrg = Orgs
                .FirstOrDefault(w => w.Id == _tasksSelectedOrg.Id);
        }

        #endregion

        #region Prop

        public string Name
        {
            get => _name;
            set
            {
                OnPropertyChanged(ref _name, value, () => Name);

                // Setting Name in the constructor is what first creates ApplyCmd through its lazy
                // getter.
                ApplyCmd.RaiseCanExecuteChanged();
            }
        }
        public ObservableCollection<OrgM> Orgs
        {
            get => _orgs;
        }
        public OrgM SelectedOrg
        {
            get => _selectedOrg;
            set
            {
                OnPropertyChanged(ref _selectedOrg, value, () => SelectedOrg);
                // CanEditOrg and IsEnabledContract depend on the selections, so bindings are told
                // to re-read them.
                OnPropertyChanged(() => CanEditOrg);
                OnPropertyChanged(() => IsEnabledContract);

                ApplyCmd.RaiseCanExecuteChanged();
            }
        }
        public bool CanEditOrg
        {
            // True only for these four roles and only while no contract is chosen, so picking a
            // contract locks the organization choice.
            get => (_user.Role == UserRole.Сontroller ||
                       _user.Role == UserRole.Methodist ||
                       _user.Role == UserRole.Developer ||
                       _user.Role == UserRole.Administrator)
                   && SelectedContract == null;
        }
        public ObservableCollection<Contract> Contracts
        {
            get => _contracts;
        }
        public Contract SelectedContract
        {
            get => _selectedContract;
            set
            {
                OnPropertyChanged(ref _selectedContract, value, () => SelectedContract);
                OnPropertyChanged(() => CanEditOrg);
                OnPropertyChanged(() => IsEnabledContract);

                ApplyCmd.RaiseCanExecuteChanged();
            }
        }
        public PeriodOfReviewM PeriodOfReview
        {
            get => _periodOfReview;
            set => OnPropertyChanged(ref _periodOfReview, value, () => PeriodOfReview);
        }
        public CronDateGeneratorVM CronDateGenerator
        {
            get => _cronDateGenerator;
            set => OnPropertyChanged(ref _cronDateGenerator, value, () => CronDateGenerator);
        }
        public int SchedulesCount
        {
            get => _schedulesCount;
        }
        /// <summary>
        /// Written by CanApply as a side effect, so it reflects the last can-execute check.
        /// </summary>
        public string? ErrorList { get; private set; }

        #endregion

        public TimetablesCreate GetScheduleAdded()
        {
            // A review period of 0 seconds is sent as no worktime (Seconds 0 gives null, 3600
            // gives 3600). Both dates are sent as Unix times, and a missing organization or
            // contract is sent as null.
            return new TimetablesCreate()
            {
                Title = Name,
                On = true,
                Worktime = PeriodOfReview.Seconds == 0
                    ? null
                    : PeriodOfReview.Seconds,
                StartDateTime = CronDateGenerator.FromDate.GetUnixTime(),
                FinishDateTime = CronDateGenerator.ToDate.GetUnixTime(),
                Organization = SelectedOrg == null ? null : new ScheduleOrganization
                {
                    Id = SelectedOrg.Id
                },
                Contract = SelectedContract == null ? null : new ScheduleContract
                {
                    Id = SelectedContract.Id
                }
            };
        }
        public RaisableRelayCommand ApplyCmd
        {
            get
            {
                return _applyCmd ??= new RaisableRelayCommand(Apply, CanApply);
            }
        }
        private bool CanApply(object obj)
        {
            // A blank name returns early without clearing ErrorList, so an earlier message stays
            // visible.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return false;
            }

            ErrorList = null;

            // Choosing an organization other than the caller's blocks applying. For example,
            // caller Id 5 and selected Id 7 set the localized "ScheduleBadOrg" text and return
            // false. A null selection passes.
            if (SelectedOrg != null && SelectedOrg.Id != _tasksSelectedOrg.Id)
            {
                ErrorList = _ls["ScheduleBadOrg"];
            }

            OnPropertyChanged(() => ErrorList);

            return string.IsNullOrWhiteSpace(ErrorList);
        }
        private void Apply(object obj)
        {
            // Runs the same check again before closing, so the dialog cannot be confirmed with a
            // blank name or a mismatched organization.
            if (!CanApply(obj))
            {
                return;
            }

            // Only a Window parameter is closed; true is the dialog result.
            if (obj is Window window)
            {
                window.Close(true);
            }
        }

        public ReactiveCommand<Window, Unit> CloseCmd
        {
            get
            {
                return _closeCmd ??= ReactiveCommand.Create<Window>(Close);
            }
        }
        private void Close(Window window)
        {
            // Closing with false reports the dialog as cancelled.
            window.Close(false);
        }

        private void LoadContracts()
        {
            // Keeps contracts that are not deleted, have started and have not finished, compared
            // in local time against now. A missing start or finish date counts as no bound. The
            // list is sorted by title.
            foreach (var item in _dictionariesProvider
                .GetContracts()
                .Where(w => !w.Deleted &&
                    (!w.FinishDate.HasValue || w.FinishDate.Value.ToLocalTime() > DateTime.Now) &&
                    (!w.StartDate.HasValue || w.StartDate.Value.ToLocalTime() < DateTime.Now))
                .OrderBy(w => w.Title))
            {
                _contracts.Add(item);
            }
        }
        private void LoadOrgs()
        {
            // Organizations are listed alphabetically by OrgName, with no filtering.
            foreach (var item in _dictionariesProvider
                .GetOrganisationModels()
                .OrderBy(w => w.OrgName))
            {
                _orgs.Add(item);
            }
        }

        private void ChangeAction()
        {
            // Called by the period model, so period edits re-enable or disable Apply.
            ApplyCmd.RaiseCanExecuteChanged();
        }
    }
}
