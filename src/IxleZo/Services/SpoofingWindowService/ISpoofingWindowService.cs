/*
 * Contract that stores a plugin view object and returns it later.
 */
using PluginBase;

namespace IxleZo.Services.SpoofingWindowService
{
    interface ISpoofingWindowService
    {
        void SetNewWindow(IViewIxleZoPlugin func);
        IViewIxleZoPlugin GetNewWindow();
    }
}
