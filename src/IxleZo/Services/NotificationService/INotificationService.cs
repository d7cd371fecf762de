/*
 * Contract for the notification connection. Connect wires it to the task list, the filter, the
 * progress bar and the owner window, and reports success as a bool. Connection status and its
 * description are settable, and ReConnect restarts the link.
 */
using CerebellumRestLib.WS.EventArgs;
using IxleZo.Controls.Notification.ViewModels;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using IxleZo.ViewModels.Filter;

namespace IxleZo.Services.NotificationService
{
    internal interface INotificationService
    {
        NotificationVM NotificationVM { get; }
        bool Connect(ITasksVM tasksVM, IFilterChange filterChange, IProgressBarService progressBarService, IWindowOwner owner);
        string WsConnStatusDesc { get; set; }
        ConnectionStatus WsConnStatus { get; set; }
        void ReConnect();   
    }
}
