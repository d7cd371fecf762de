/*
 * Contract for the user tasks shown as progress. Callers add and remove UserTask items, and the
 * observable collection lets bound views follow those changes. FirstUserTask exposes a single item
 * from the set.
 */
using System.Collections.ObjectModel;
using IxleZo.Services.ProgressBarService.ModelViews;

namespace IxleZo.Services.ProgressBarService
{
    interface IProgressBarService
    {
        void AddUserTask(UserTask userTask);
        void RemoveUserTask(UserTask userTask);
        UserTask FirstUserTask { get; }
        ObservableCollection<UserTask> UserTasks { get; }
    }
}
