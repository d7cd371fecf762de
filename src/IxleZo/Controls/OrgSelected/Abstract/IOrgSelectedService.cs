using Avalonia.Controls;
using DesktopCoreLib.Models.TaskModels;
using System.Threading.Tasks;

namespace IxleZo.Controls.OrgSelected.Abstract {
	interface IOrgSelectedService {
		/// <summary>The organisation the user chooses over the owner window, or null when cancelled.</summary>
		Task<OrgM> GetSelectedOrg(Window owner);
	}
}
