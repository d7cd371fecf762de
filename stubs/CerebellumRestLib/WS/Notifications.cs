// Stand-in for CerebellumRestLib.WS (the task server's web-socket notifications): instead of a
// socket, the notification clients listen to the local store and raise the same events when it changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.StandIn;
using CerebellumRestLib.WS.EventArgs;
using CerebellumRestLib.WS.Models;

namespace CerebellumRestLib.WS.EventArgs
{
    public enum ConnectionStatus
    {
        Stopped,
        Connecting,
        Opened,
        Running,
        Closing,
        Closed,
    }

    public class ConnectionStatusChangedArgs : System.EventArgs
    {
        public ConnectionStatusChangedArgs(ConnectionStatus status) => Status = status;
        public ConnectionStatus Status { get; }
    }
}

namespace CerebellumRestLib.WS.Models
{
    /// <summary>A task as a notification names it.</summary>
    public class Task
    {
        public int Id { get; set; }
        public long Nomer { get; set; }
        public string Title { get; set; }
        public long Date { get; set; }
        public long UpdateDate { get; set; }
        public string UserFio { get; set; }
    }

    public class FilesChange
    {
        public string Id { get; set; }
        public string Num { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Type { get; set; }
        public string Link { get; set; }
        public string Description { get; set; }
        public long Size { get; set; }
        public long CreateDate { get; set; }
    }

    public class CommentFilesDiff
    {
        public List<FilesChange> FilesAdded { get; set; } = new();
        public List<FilesChange> FilesDeleted { get; set; } = new();
    }

    /// <summary>A comment as a notification carries it.</summary>
    public class Comment
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int ChatId { get; set; }
        public int ChatMessageNumber { get; set; }
        public string CommentText { get; set; }
        public string UpdateText { get; set; }
        public DateTime Date { get; set; }
        public string Fio { get; set; }
        public int UserId { get; set; }
        public int Type { get; set; }
        public Comment Parent { get; set; }
        public CommentFilesDiff Diff { get; set; }
    }

    public class IssuesChanges
    {
        public List<Task> Inserts { get; set; }
        public List<Task> Updates { get; set; }
        public List<Task> Deletes { get; set; }
        public List<Comment> Comments { get; set; }
    }

    public class TaskUpdates
    {
        public int EventCaller { get; set; }
        public IssuesChanges Issues { get; set; }
    }
}

namespace CerebellumRestLib.WS
{
    /// <summary>
    /// Task notifications. While connected it turns each change of tasks, comments and files in the
    /// local store into a TaskUpdates message on TaskUpdatesObservable.
    /// </summary>
    public class CerebellumNotification
    {
        private readonly string _uri;
        private readonly string _token;
        private readonly Subject<TaskUpdates> _taskUpdates = new();
        private int? _clusterId;
        private bool _connected;

        public CerebellumNotification(string uri, string token)
        {
            _uri = uri;
            _token = token;
        }

        public event EventHandler<ConnectionStatusChangedArgs> OnConnStatusChange;

        public IObservable<TaskUpdates> TaskUpdatesObservable => _taskUpdates;

        public void SetClusterId(int? clusterId) => _clusterId = clusterId;

        public bool Connect()
        {
            if (!_connected)
            {
                OnConnStatusChange?.Invoke(this, new ConnectionStatusChangedArgs(ConnectionStatus.Connecting));
                LocalStore.Changed += StoreChanged;
                _connected = true;
            }

            OnConnStatusChange?.Invoke(this, new ConnectionStatusChangedArgs(ConnectionStatus.Running));
            return true;
        }

        public void ReConnect()
        {
            Close();
            Connect();
        }

        public void Close()
        {
            if (!_connected)
                return;
            OnConnStatusChange?.Invoke(this, new ConnectionStatusChangedArgs(ConnectionStatus.Closing));
            LocalStore.Changed -= StoreChanged;
            _connected = false;
            OnConnStatusChange?.Invoke(this, new ConnectionStatusChangedArgs(ConnectionStatus.Stopped));
        }

        private void StoreChanged(object sender, StoreChangedEventArgs e)
        {
            var update = ToTaskUpdates(e);
            if (update != null)
                _taskUpdates.OnNext(update);
        }

        private static TaskUpdates ToTaskUpdates(StoreChangedEventArgs e)
        {
            var issues = new IssuesChanges();
            if (e.Section == StoreSections.Tasks && e.Item is TaskEntity task)
            {
                var message = new List<Models.Task> { ToWsTask(task) };
                switch (e.Kind)
                {
                    case StoreChangeKinds.Insert: issues.Inserts = message; break;
                    case StoreChangeKinds.Delete: issues.Deletes = message; break;
                    default: issues.Updates = message; break;
                }
            }
            else if (e.Section == StoreSections.Comments && e.Item is StoredComment comment)
            {
                issues.Comments = new List<Models.Comment> { ToWsComment(comment) };
            }
            else
            {
                return null;
            }

            return new TaskUpdates { EventCaller = e.UserId, Issues = issues };
        }

        private static Models.Task ToWsTask(TaskEntity task) => new()
        {
            Id = task.Id,
            Nomer = task.Nomer,
            Title = task.Title,
            Date = task.TaskDate,
            UpdateDate = task.UpdateDate,
            UserFio = task.UserFio,
        };

        private static Models.Comment ToWsComment(StoredComment stored)
        {
            var c = stored.Comment;
            return new Models.Comment
            {
                Id = c.Id,
                TaskId = stored.TaskId,
                ChatId = c.ChatId,
                ChatMessageNumber = c.ChatMessageNumber,
                CommentText = c.CommentText,
                UpdateText = c.UpdateText,
                Date = c.Date,
                Fio = c.Fio,
                UserId = c.UserId,
                Type = c.Type,
                Diff = new CommentFilesDiff
                {
                    FilesAdded = (c.Diff?.FilesAdded ?? Array.Empty<FileEntry>()).Select(ToFilesChange).ToList(),
                    FilesDeleted = (c.Diff?.FilesDeleted ?? Array.Empty<FileEntry>()).Select(ToFilesChange).ToList(),
                },
            };
        }

        private static FilesChange ToFilesChange(FileEntry f) => new()
        {
            Id = f.Id.ToString(),
            Num = f.Num.ToString(),
            Name = f.Name,
            FileName = f.FileName,
            Type = f.FileType.ToString().ToUpperInvariant(),
            Link = f.Link,
            Description = f.Description,
            Size = f.Size ?? 0,
            CreateDate = f.CreateDate,
        };
    }

    /// <summary>A plain observable that hands each value to its current subscribers.</summary>
    internal sealed class Subject<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers)
                _observers.Add(observer);
            return new Unsubscriber(() =>
            {
                lock (_observers)
                    _observers.Remove(observer);
            });
        }

        public void OnNext(T value)
        {
            IObserver<T>[] observers;
            lock (_observers)
                observers = _observers.ToArray();
            foreach (var observer in observers)
                observer.OnNext(value);
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action _dispose;

            public Unsubscriber(Action dispose) => _dispose = dispose;

            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
