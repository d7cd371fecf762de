using Avalonia;
using Avalonia.Dialogs;
using IxleZo.ViewModels;
using IxleZo.Views;
using DynamicData;
using Mapsui;
using Mapsui.Limiting;
using Mapsui.Logging;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace IxleZo
{
    public partial class Program
    {
        enum MessageBoxStyle
        {
            OK = 0x00000000,
        }

        [DllImport("user32.dll")]
        static extern int MessageBox(IntPtr hWnd, string text, string caption, int type);

        // https://stackoverflow.com/questions/21337292/how-to-show-an-annoying-modal-box-using-pinvoke-in-c-sharp
        [DllImport(@"User32", CallingConvention = CallingConvention.StdCall)]
        private static extern int MessageBeep(int n);


        public static void ShowCriticalErrorMessageBox(string message)
        {
            // Beeps before the dialog opens; the dialog blocks until the user closes it.
            MessageBeep(0);

           // A zero handle gives the box no owner window, so it can appear even when no main
           // window exists.
           IntPtr winhandle = new();
           MessageBox(winhandle, $"Критическая ошибка: {message}", "Критическая ошибка", (int)MessageBoxStyle.OK);
        }


        /// <summary>
        /// Initialization code. Don't use any Avalonia, third-party APIs or any
        /// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        /// yet and stuff might break.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Only failures that escape the Avalonia start-up and run loop reach this handler.
            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                if (OperatingSystem.IsWindows())
                    ShowCriticalErrorMessageBox(ex.Message);
                // Exit code 1 tells the caller that start-up failed; on Windows it runs only after the
                // user closes the message box.
                Environment.Exit(1);
            }
        }


#if DEBUG
        private static bool IsDebug => true;
#else
        private static bool IsDebug => false;
#endif

        // Avalonia configuration, don't remove; also used by visual designer.
        private static AppBuilder BuildAvaloniaApp()
        {
            // Debug builds keep the default rendering choice; other builds pin the renderers per
            // platform, trying them in the listed order.
            if (IsDebug)
            {
                return AppBuilder.Configure<App>()
                    .UsePlatformDetect()
                    .LogToTrace();
            }
            else
            {
                return AppBuilder.Configure<App>()
                    .UsePlatformDetect()
                    .With(new Win32PlatformOptions { RenderingMode = new[] { Win32RenderingMode.AngleEgl } })
                    .With(new X11PlatformOptions { RenderingMode = new[] { X11RenderingMode.Glx, X11RenderingMode.Egl } })
                    .With(new MacOSPlatformOptions { ShowInDock = true, DisableDefaultApplicationMenuItems = true, DisableNativeMenus = false, DisableSetProcessName = true })
                    .LogToTrace();
            }
        }
    }
}
