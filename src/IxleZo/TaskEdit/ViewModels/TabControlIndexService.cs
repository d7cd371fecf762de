using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.TaskEdit.ViewModels
{
    /// <summary>
    /// Keeps the selected tab index so the editor can reopen on the same page.
    /// </summary>
    internal class TabControlIndexService: ViewModelBase, ITabControlIndexService
    {
        private int _tabControlSelectedIndex = 0;
        
        /// <summary>
        /// Индекс выбранной страницы в контроле TabControl
        /// </summary>
        public int TabControlSelectedIndex
        {
            get { return _tabControlSelectedIndex; }
            set { this.RaiseAndSetIfChanged(ref _tabControlSelectedIndex, value); }
        }

        /// <summary>
        /// Получить индекс выбранной страницы
        /// </summary>
        public int GetTabIndex()
        {
            return _tabControlSelectedIndex;
        }

        /// <summary>
        /// Сделать страницу страницей по умолчанию
        /// </summary>
        /// <param name="tabControlSelectedIndex">Номер(индекс) страницы</param>
        public void SetTabIndex(int tabControlSelectedIndex)
        {
            // Comparing first skips the setter when the value already matches, so no change
            // notification is raised.
            if (_tabControlSelectedIndex != tabControlSelectedIndex)
            {
                TabControlSelectedIndex = tabControlSelectedIndex;
            }
        }
    }
}
