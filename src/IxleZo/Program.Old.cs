/*
 * Older pieces of Program (the static main window and view model, the LogServiceLib logger and the
 * localization manager of an earlier version): nothing calls them and the types they name exist
 * nowhere, so this file is left out of the build (README).
 */
using DesktopCoreLib;
using DesktopCoreLib.Localization;
using DesktopCoreLib.Settings;
using IxleZo.ViewModels;
using IxleZo.Views;
using LogServiceLib;
using LogServiceLib.Logger;

namespace IxleZo
{
    public partial class Program
    {
        internal static MainWindow? mainWindow;
        internal static MainWindowViewModel? mainWindowViewModel;

        private static void InitLogger()
        {
            ServiceCellebellumNETLogger.Init();
            ServiceCellebellumNETLogger.l().InfoFormat($"Запуск {Global.AppName}");
        }


        private static void InitLocalization()
        {
            LocalizationManager.Init(new LocalstaionStorageFolders()
            {
                AbsolutePathCommon = Const.LOCALIZATION_COMMON_FOLDER_ABSOLUTE_PATH,
                RelativePathModules = Const.LOCALIZATION_FOLDER_RELATIVE_PATH
            });
        }
    }
}
