/*
 * Backs a yes/no dialog that also holds a CopyFiles flag. YesCmd closes the window with true and
 * NoCmd closes it with false. CopyFiles can still be read from the view model after the window
 * closes.
 */
using Avalonia.Controls;

using IxleZo.ViewModels;

using ReactiveUI;

using System.Reactive;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class CopyLayerObjectPropertiesVM : ViewModelBase
{
    private bool _copyFiles;

    private ReactiveCommand<Window, Unit>? _yesCmd;
    private ReactiveCommand<Window, Unit>? _noCmd;

    public bool CopyFiles 
    { 
        get => _copyFiles; 
        set => OnPropertyChanged(ref _copyFiles, value, () => CopyFiles);
    }

    public ReactiveCommand<Window, Unit> YesCmd => _yesCmd ?? (_yesCmd = ReactiveCommand.Create<Window>(Yes));

    private void Yes(Window window)
    {
        window.Close(true);
    }

    public ReactiveCommand<Window, Unit> NoCmd => _noCmd ?? (_noCmd = ReactiveCommand.Create<Window>(No));

    private void No(Window window)
    {
        window.Close(false);
    }
}
