/*
 * Pairs a stage with a bindable count that starts at zero. The stage is set once in the
 * constructor and cannot be replaced from outside.
 */
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Tasks.Models
{
    public class CountedStage: VMBase
    {
        private int _count = 0;

        public CountedStage(StageM stageM)
        {
            StageVM = stageM;
        }

        public StageM StageVM { get; private set; }

        public int Count
        {
            get => _count;
            set => OnPropertyChanged(ref _count, value, () => Count);
        }
    }
}
