/*
 * Bindable name, icon path and count for one user entry, all of which can be changed after
 * construction.
 */
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Tasks.Models
{
    public class CountedUser: VMBase
    {
        private string _pngPath;
        private int _count;
        private string _name;

        public CountedUser(string pngPath, string name, int count)
        {
            // The "../images/" prefix is added only here. A later IconPath assignment is stored as
            // given, so the caller must supply the full relative path then.
            _pngPath = "../images/" + pngPath;
            _name = name;
            _count = count;
        }

        public string Name
        {
            get => _name;
            set => OnPropertyChanged(ref _name, value, () => Name);
        }

        public string IconPath
        {
            get => _pngPath;
            set => OnPropertyChanged(ref _pngPath, value, () => IconPath);
        }

        public int Count
        {
            get => _count;
            set => OnPropertyChanged(ref _count, value, () => Count);
        }
    }
}
