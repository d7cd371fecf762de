/*
 * Backs a dialog that asks for an export date range: Start and Finish raise change notifications,
 * ApplyCmd closes the given window with true, and CancelCmd closes it with false.
 */
using Avalonia.Controls;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Reactive;

namespace IxleZo.Schedules.ViewModels
{
    internal class ExportDatesRequestVM : ViewModelBase
    {
        private DateTime? _start;
        private DateTime? _finish;

        public ExportDatesRequestVM(DateTime? start, DateTime? finish)
        {
            _start = start;
            _finish = finish;
        }

        public DateTime? Start
        {
            get => _start;
            set => this.OnPropertyChanged(ref _start, value, () => Start);
        }

        public DateTime? Finish
        {
            get => _finish;
            set => this.OnPropertyChanged(ref _finish, value, () => Finish);
        }

        #region Command

        private ReactiveCommand<Window, Unit> _applyCmd;
        public ReactiveCommand<Window, Unit> ApplyCmd
        {
            // The can-execute stream re-runs CanApply whenever Start or Finish changes, and Apply
            // checks again before closing.
            get =>_applyCmd ??= 
                ReactiveCommand.Create<Window>(Apply,
                this.WhenAny(w => w.Start, w => w.Finish, (_, _) => CanApply()));
        }
        /// <summary>
        /// Both dates must be set and equal dates fail, so a zero-length range cannot be applied.
        /// </summary>
        private bool CanApply()
        {
            return Start != null && Finish != null && Start < Finish; 
        }

        private void Apply(Window window)
        {
            if (!CanApply()) return;
            window.Close(true);
        }
        private ReactiveCommand<Window, Unit> _cancelCmd;
        public ReactiveCommand<Window, Unit> CancelCmd
        {
            get => _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);
        }
        private void Cancel(Window window)
        {
            window.Close(false);
        }

        #endregion
    }
}
