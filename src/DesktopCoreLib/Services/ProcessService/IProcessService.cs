/*
 * Starts a process described by one command string.
 */
namespace DesktopCoreLib.Services.ProcessService
{
    public interface IProcessService
    {
        void Start(string cmd);
    }
}
