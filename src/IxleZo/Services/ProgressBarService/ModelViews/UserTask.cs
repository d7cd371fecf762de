/*
 * Represents one entry shown by the progress bar service: a caption, a progress value and an
 * optional cancel command. Progress starts as NaN, which the view treats as an indeterminate bar
 * with no text. Disposing the task asks its owning service to remove it.
 */
using System;
using System.Threading;
using System.Windows.Input;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Services.ProgressBarService.ModelViews
{
    internal class UserTask : ViewModelBase, IDisposable
    {
        #region fields

        private readonly IProgressBarService _ownerProgressBarService;
        private string _caption;
        private double _progress;
        private readonly CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region commands

        private ICommand _cancelTaskCmd;

        #endregion

        #region public functions

        public UserTask(IProgressBarService ownerProgressBarService, string caption)
        {
            _ownerProgressBarService = ownerProgressBarService;
            _caption = caption;
            _progress = double.NaN;
        }
        /// <summary>
        /// Passing a token source makes the cancel button visible and lets CancelTaskCmd cancel it.
        /// </summary>
        public UserTask(IProgressBarService ownerProgressBarService, string caption, CancellationTokenSource cancellationTokenSource) : this(ownerProgressBarService, caption)
        {
            _cancellationTokenSource = cancellationTokenSource;
        }

        public string Caption
        {
            get => _caption;
            set => this.RaiseAndSetIfChanged(ref _caption, value);
        }
        public bool IsIndeterminate => double.IsNaN(this.Progress);
        public bool TextVisible => !double.IsNaN(this.Progress);

        public double Progress
        {
            get => _progress; 
            set
            {
                // Callers pass a fraction that is stored as a percentage, so 0.25 becomes 25 and
                // reading Progress back gives 25; NaN stays NaN and keeps the bar indeterminate.
                value *= 100;
                this.RaiseAndSetIfChanged(ref _progress, value);
                // The derived flags depend on Progress, so they are raised by hand after it
                // changes.
                this.RaisePropertyChanged(nameof(IsIndeterminate));
                this.RaisePropertyChanged(nameof(TextVisible));
            }
        }

        public bool CancelButtonVisible => _cancellationTokenSource is not null;
        public ICommand CancelTaskCmd => _cancelTaskCmd ?? (_cancelTaskCmd = ReactiveCommand.Create(CancelTask));

        #endregion

        #region private functions

        private void CancelTask()
        {
            // Cancels at most once; further clicks after cancellation do nothing.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                _cancellationTokenSource.Cancel();
        }

        #endregion

        public void Dispose()
        {
            // The service posts the removal to the UI thread, so the task can leave the list after
            // Dispose has returned.
            _ownerProgressBarService.RemoveUserTask(this);
        }
    }
}
