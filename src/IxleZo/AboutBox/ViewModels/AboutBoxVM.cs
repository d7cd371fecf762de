using System;
using System.Reactive;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using IxleZo.Services.BrandProperties;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace IxleZo.AboutBox.ViewModels
{
    /// <summary>
    /// The about window: the program's name, description, logo and version.
    /// </summary>
    internal class AboutBoxVM : ViewModelBase
    {
        private readonly IBrandProperties _brandProperties;
        private Window _window;

        public AboutBoxVM(IServiceProvider serviceProvider)
        {
            _brandProperties = serviceProvider.GetRequiredService<IBrandProperties>();
        }

        public void Init(Window window)
        {
            _window = window;
        }

        public string ProgramName => _brandProperties.ProgramName;

        public string ProgramDescription => _brandProperties.ProgramDescription;

        public Bitmap Logo => _brandProperties.AboutLogoPicture;

        public string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        private ReactiveCommand<Unit, Unit> _closeCmd;
        public ReactiveCommand<Unit, Unit> CloseCmd => _closeCmd ??= ReactiveCommand.Create(() => _window?.Close());
    }
}
