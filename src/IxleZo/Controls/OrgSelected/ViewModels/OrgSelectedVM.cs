/*
 * View model for the organisation picker: Init copies the dictionary service's organisations into
 * Orgs, the view binds the chosen one to SelectedOrg, and the two commands close the window passed
 * as their parameter, with true or null as the dialog result. Each command is created on first
 * access and then reused.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using IxleZo.ViewModels;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;

namespace IxleZo.Controls.OrgSelected.ViewModels {
	class OrgSelectedVM : ViewModelBase {
		private readonly IAppDictionariesService _appDictionariesService;

		private OrgM _selectedOrg;
		public ObservableCollection<OrgM> Orgs { get; }
		public OrgM SelectedOrg {
			get => _selectedOrg;
			set => this.RaiseAndSetIfChanged(ref _selectedOrg, value);
		}

		public OrgSelectedVM(IAppDictionariesService appDictionariesService) {
			_appDictionariesService = appDictionariesService;

			Orgs = new ObservableCollection<OrgM>();
		}

		/// <summary>
		/// Adds without clearing Orgs, so a second call duplicates every entry.
		/// </summary>
		public void Init() {
			foreach (OrgM orgM in _appDictionariesService.GetOrganisationModels()) {
				Orgs.Add(orgM);
			}
		}

		private ReactiveCommand<Window, Unit> _cancelCmd;
		public ReactiveCommand<Window, Unit> CancelCmd {
			get {
				return _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);
			}
		}

		void Cancel(Window win) {
			win?.Close(null);
		}

		private ReactiveCommand<Window, Unit> _applyCmd;
		public ReactiveCommand<Window, Unit> ApplyCmd {
			get {
				// Apply is enabled only while SelectedOrg is non-null, so a true dialog result
				// comes with a selection.
				return _applyCmd ?? (_applyCmd = ReactiveCommand.Create<Window>(Apply,
					this.WhenAny(x => x.SelectedOrg, selected => selected.Value != null)));
			}
		}

		void Apply(Window win) {
			win?.Close(true);
		}
	}
}
