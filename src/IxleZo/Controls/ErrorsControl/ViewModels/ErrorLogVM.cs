/*
 * Holds what a window listing data-load errors shows: the error list, a title and an explanatory
 * text, each raising change notifications so bound views refresh. When no title or text is given,
 * the constructor fills them with localized strings, and the close command shuts the window passed
 * as its parameter.
 */
using Avalonia.Controls;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace IxleZo.Controls.ErrorsControl.ViewModels;

/// <summary>
/// Вью модель окна лога ошибок загрузки данных
/// </summary>
internal class ErrorLogVM : ViewModelBase
{
    private readonly ILocalizationService _localizationService;
    private string _errorList;
    private string _title;
    private string _text;
    private ReactiveCommand<Window, Unit>? _closeCmd;

    
    public ErrorLogVM(ILocalizationService localization, string errorList, string? title = null, string? text = null)
    {
        _localizationService = localization;
        ErrorList = errorList;
        Title = title ?? (_localizationService.Localize("ImportExcelTitle"));
        // The default text joins two localized strings on separate lines.
        Text = text ?? (_localizationService.Localize("ImportExcelErrorText1") + Environment.NewLine + _localizationService.Localize("ImportExcelErrorText2"));
    }

    public string ErrorList
    {
        get => _errorList;
        set => this.RaiseAndSetIfChanged(ref _errorList, value);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    /// <summary>
    /// Закрыть окно
    /// </summary>
    public ReactiveCommand<Window, Unit> CloseCmd => _closeCmd ??= ReactiveCommand.Create<Window>(Close);

    private void Close(Window win)
    {
        // A null window is ignored, so executing the command without a window does nothing.
        win?.Close(null);
    }
}
