using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

namespace IxleZo.Tools;

/// <summary>
/// ReactiveUI's main-thread scheduler over Avalonia's dispatcher (RxApp.MainThreadScheduler).
/// </summary>
public class AvaloniaScheduler : LocalScheduler
{
    public static readonly AvaloniaScheduler Instance = new();

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        var inner = new SingleAssignmentDisposable();
        var cancel = new CompositeDisposable(inner);
        if (dueTime <= TimeSpan.Zero && Dispatcher.UIThread.CheckAccess())
        {
            inner.Disposable = action(this, state);
            return cancel;
        }

        if (dueTime <= TimeSpan.Zero)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!cancel.IsDisposed)
                    inner.Disposable = action(this, state);
            });
            return cancel;
        }

        var timer = new DispatcherTimer { Interval = dueTime };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            if (!cancel.IsDisposed)
                inner.Disposable = action(this, state);
        };
        cancel.Add(Disposable.Create(() => Dispatcher.UIThread.Post(timer.Stop)));
        Dispatcher.UIThread.Post(timer.Start);
        return cancel;
    }
}
