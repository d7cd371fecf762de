/*
 * Contract for handing out an Avalonia Window. IEnterTaskPoint and ITaskCreationWindowFabric take
 * it in place of a Window.
 */
using Avalonia.Controls;

namespace IxleZo.Services.WindowOwner
{
	interface IWindowOwner
	{
		Window GetWindow();
	}
}
