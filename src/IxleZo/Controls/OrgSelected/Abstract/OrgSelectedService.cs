/*
 * Shows a modal organisation picker over the owner window and returns the organisation the user
 * applied, or null otherwise. The view model is filled before it is bound to the view.
 */
using Avalonia.Controls;
using IxleZo.Controls.OrgSelected.ViewModels;
using IxleZo.Controls.OrgSelected.Views;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using System.Threading.Tasks;

namespace IxleZo.Controls.OrgSelected.Abstract {
	class OrgSelectedService : IOrgSelectedService {
		private readonly IAppDictionariesService _appDictionariesService;

		public OrgSelectedService(IAppDictionariesService appDictionariesService) {
			_appDictionariesService = appDictionariesService;
		}
		public async Task<OrgM> GetSelectedOrg(Window owner) {
			var data = new OrgSelectedVM(_appDictionariesService);
			var v = new OrgSelectedV();
			data.Init();
			v.DataContext = data;
			var x = await v.ShowDialog<bool>(owner);
			// Cancel closes with a null result, which arrives here as false, so no selection is
			// returned.
			if(x == false) return null;
			return data.SelectedOrg;
		}
	}
}
