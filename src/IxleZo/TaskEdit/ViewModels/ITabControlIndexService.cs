/*
 * Contract holding a tab control's selected index, reachable through both methods and a read-write
 * property.
 */
namespace IxleZo.TaskEdit.ViewModels;

interface ITabControlIndexService
{
    int GetTabIndex();
    void SetTabIndex(int tabControlSelectedIndex);
    int TabControlSelectedIndex { get; set; }
}
