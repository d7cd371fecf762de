/*
 * Starts a command, document or URL through the operating system shell, without waiting for it to
 * exit.
 */
using System.Diagnostics;

namespace DesktopCoreLib.Services.ProcessService
{
    public class ProcessService : IProcessService
    {
        public void Start(string cmd)
        {
            // Disposing only releases the process handle; the started program keeps running.
            using (var process = new Process
            {
                StartInfo = new ProcessStartInfo(cmd)
                {
                    UseShellExecute = true
                }
            })
            {
                process.Start();
            }
        }
    }
}
