/*
 * Contract returning the current owner Window, with a needActivate flag that defaults to true.
 */
using Avalonia.Controls;

namespace IxleZo.Services.ViewsService
{
	interface IViewsService
    {
        Window GetCurrentOwner(bool needActivate = true);
    }
}
