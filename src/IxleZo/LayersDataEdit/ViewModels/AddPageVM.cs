/*
 * Backs a dialog that collects a URL, a description and a page height and width, and turns them
 * into a FeaturePage through GetFeaturePage. ApplyCmd closes the window with true only when the
 * URL is a non-blank absolute URI and the description is non-blank. CancelCmd closes it with
 * false. The size can be typed in directly or set from a preset.
 */
using ActiveMapLayersRestAPI.Models.Rest;

using Avalonia.Controls;

using IxleZo.ViewModels;

using ReactiveUI;

using System;
using System.Reactive;
using System.Reactive.Linq;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class AddPageVM : ViewModelBase
{
    private string? _url;
    private string? _description;
    /// <summary>
    /// The 400 by 400 defaults are the same values as the "small" preset in SetPageSize.
    /// </summary>
    private double? _height = 400;
    private double? _width = 400;

    private ReactiveCommand<string, Unit>? _setPageSizeCmd;
    private ReactiveCommand<Window, Unit>? _applyCmd;
    private ReactiveCommand<Window, Unit>? _cancelCmd;

    public string? Url
    {
        get => _url;
        set => OnPropertyChanged(ref _url, value, () => Url);
    }

    public string? Description
    {
        get => _description;
        set => OnPropertyChanged(ref _description, value, () => Description);
    }

    public double? Height 
    { 
        get => _height; 
        set => OnPropertyChanged(ref _height, value, () => Height);
    }
    public double? Width 
    { 
        get => _width; 
        set => OnPropertyChanged(ref _width, value, () => Width);
    }

    /// <summary>
    /// Builds a new object from the current values on each call and does no checks of its own, so
    /// Url or Description can still be null here.
    /// </summary>
    public FeaturePage GetFeaturePage()
    {
        return new FeaturePage()
        {
            Url = Url,
            Description = Description,
            Size = new Size()
            { 
                Height = Height,
                Width = Width
            }
        };
    }

    #region cmds

    public ReactiveCommand<string, Unit> SetPageSizeCmd => _setPageSizeCmd ?? (_setPageSizeCmd = ReactiveCommand.Create<string>(SetPageSize));

    /// <summary>
    /// A string that matches no case leaves the size unchanged. For example, "medium" sets Width to
    /// 640 and Height to 360.
    /// </summary>
    private void SetPageSize(string type)
    {
        switch(type)
        {
            case "small":
                Height = 400;
                Width = 400;
                break;
            case "medium":
                Height = 360;
                Width = 640;
                break;
            case "large":
                Height = 480;
                Width = 853;
                break;
        }    
    }

    /// <summary>
    /// The can-execute observable runs CanApply again whenever Url or Description changes; Height
    /// and Width do not affect whether Apply is enabled.
    /// </summary>
    public ReactiveCommand<Window, Unit> ApplyCmd => _applyCmd ?? (_applyCmd = ReactiveCommand.Create<Window>(Apply, this.WhenAny(w => w.Url, w => w.Description, (_, _) => CanApply())));

    private bool CanApply()
    {
        return string.IsNullOrWhiteSpace(Url) == false && Uri.TryCreate(Url, UriKind.Absolute, out _) && string.IsNullOrWhiteSpace(Description) == false;
    }

    private void Apply(Window window)
    {
        // Checking again here means the window closes with true only when the inputs are valid,
        // even if the command is run directly.
        if(CanApply() == false) { return; }
        window.Close(true);
    }

    public ReactiveCommand<Window, Unit> CancelCmd => _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Cancel));

    private void Cancel(Window window)
    {
        window.Close(false);
    }

    #endregion
}
