// Stand-in for PluginBase (the IxleZo plug-in contract, not served by any registry): the plug-in
// interfaces the client calls. Plug-ins built against this contract are loaded by the PluginLoader stand-in.
using System;
using Avalonia.Controls;

namespace PluginBase
{
    /// <summary>A plug-in; it is handed the client's services once it is loaded.</summary>
    public interface IIxleZoPlugin
    {
        object Description { get; }

        void Initialize(IServiceProvider serviceProvider);
    }

    /// <summary>A plug-in that adds a command to the client's plug-in menu.</summary>
    public interface ICmdIxleZoPlugin : IIxleZoPlugin
    {
        void RunService();
    }

    /// <summary>A plug-in that shows its own window in place of the client's new-task window.</summary>
    public interface IViewIxleZoPlugin : IIxleZoPlugin
    {
        void ShowWindow(Window owner);
    }

    /// <summary>Marks the client's main window for plug-ins.</summary>
    public interface IWindow
    {
    }
}
