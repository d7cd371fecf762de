/*
 * Wraps a performer with a bindable enabled flag that starts true. It shows the performer's FIO as
 * text, or an empty string when FIO is null.
 */
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Tasks.Models
{
    public class PerformerVM: VMBase
    {
        private bool _isEnabled = true;

        public PerformerVM(PerformerM performer)
        {
            Performer = performer;
        }

        public int Id
        {
            get { return Performer.Id; }
        }

        public PerformerM Performer { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => OnPropertyChanged(ref _isEnabled, value, () => IsEnabled);
        }

        public override string ToString()
        {
            return Performer.FIO ?? string.Empty;
        }

        /// <summary>
        /// Equality and the hash both use only Performer.Id. Collections and lookups therefore
        /// treat wrappers of the same performer as one item, whatever their IsEnabled state.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as PerformerVM;
            
            return other != null
                && Performer.Id == other.Performer.Id;
        }

        public override int GetHashCode()
        {
            return Performer.Id.GetHashCode();
        }
    }
}
