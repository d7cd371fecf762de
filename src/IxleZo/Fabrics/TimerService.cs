using System;
using Avalonia.Threading;

namespace IxleZo.Fabrics.TimerServiceFabric
{
    interface ITimerService : IDisposable
    {
        /// <summary>Sets what runs each interval; the timer stays stopped until Start.</summary>
        void InitTimer(EventHandler tick, TimeSpan interval);

        void Start();

        void Stop();

        bool IsEnabled { get; set; }
    }

    interface ITimerServiceFabric
    {
        ITimerService GetTimerService();
    }

    /// <summary>
    /// A timer on the UI thread, so its handler may touch the view models' bound state.
    /// </summary>
    class TimerService : ITimerService
    {
        private DispatcherTimer _timer;
        private EventHandler _tick;

        public void InitTimer(EventHandler tick, TimeSpan interval)
        {
            Dispose();
            _tick = tick;
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += _tick;
        }

        public void Start() => _timer?.Start();

        public void Stop() => _timer?.Stop();

        public bool IsEnabled
        {
            get => _timer?.IsEnabled ?? false;
            set
            {
                if (_timer != null)
                    _timer.IsEnabled = value;
            }
        }

        public void Dispose()
        {
            if (_timer == null)
                return;
            _timer.Stop();
            _timer.Tick -= _tick;
            _timer = null;
        }
    }

    class TimerServiceFabric : ITimerServiceFabric
    {
        public ITimerService GetTimerService() => new TimerService();
    }
}
