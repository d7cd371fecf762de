/*
 * Holds one notification entry: its text, kind, operation, time, related task id, editing user and
 * attached files as plain settable properties. Only the read flag raises a change notification
 * when it is set.
 */
using System.Collections.ObjectModel;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Models;

internal class NotifyModel : ViewModelBase
{
    public string? Message { get; set; }
    public NotifyType NotifyType { get; set; }
    public ENotifyOperationType? NotifyOperationType { get; set; }
    public DateTime NotifyTime { get; set; }
    public int TaskId { get; set; }
    public string? UserEdited { get; set; }
    public ObservableCollection<FileEntry>? File { get; set; }

    private bool _isRead;

    public bool IsRead
    {
        get => _isRead;
        set => this.RaiseAndSetIfChanged(ref _isRead, value);
    }
}
