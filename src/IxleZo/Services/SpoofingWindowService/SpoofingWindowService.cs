using PluginBase;

namespace IxleZo.Services.SpoofingWindowService
{
    /// <summary>
    /// Holds the plug-in window that replaces the create-task dialog; none until a plug-in sets one.
    /// </summary>
    class SpoofingWindowService : ISpoofingWindowService
    {
        private IViewIxleZoPlugin _newWindow;

        public void SetNewWindow(IViewIxleZoPlugin func)
        {
            _newWindow = func;
        }

        public IViewIxleZoPlugin GetNewWindow()
        {
            return _newWindow;
        }
    }
}
