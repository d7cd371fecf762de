/*
 * Contract for asking the user for a task's map location. Init takes the window owner, and the
 * asynchronous EnterTaskLocation call takes an optional starting point and a title. Its nullable
 * result allows the prompt to end with no point.
 */
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.WindowOwner;
using MapsuiLayerEdit;
using System.Threading.Tasks;

namespace IxleZo.Services.EnterTaskLocationService;

internal interface IEnterTaskPoint
{
	void Init(IWindowOwner windowOwner);

	Task<MapPoint?> EnterTaskLocation(MapPoint? point, string title);
}
