/*
 * A dialog view model that lets the user pick one sticker from a fixed list. Each change to Filter
 * re-runs a case-insensitive name search, and the result feeds Stickers on the main thread. The
 * select command closes the given window with the chosen sticker as its result, and cancel closes
 * it with null.
 */
using Avalonia.Controls;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using NLog;

namespace IxleZo.Controls.SetSticker.ViewModels;
internal class SetStickerVM : ViewModelBase
{
    private readonly Microsoft.Extensions.Logging.ILogger<SetStickerVM> _logger;

    private readonly IEnumerable<FileGroupM> _stickers;
    private readonly ObservableAsPropertyHelper<IEnumerable<FileGroupM>> _searchResults;
    private FileGroupM? _selectedSticker;
    private string? _filter;

    public SetStickerVM(ILogger<SetStickerVM> logger, IEnumerable<FileGroupM> allowStickers)
    {
        this._logger = logger;
        _stickers = allowStickers;
        // WhenAnyValue also emits the initial null filter, so the list starts out holding every
        // sticker that has a name.
        _searchResults = this.WhenAnyValue(x => x.Filter)
            .Select(filter => filter?.Trim())
            .Select(Find)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.Stickers);
    }
    public FileGroupM? SelectedSticker
    {
        get => _selectedSticker;
        set => this.RaiseAndSetIfChanged(ref _selectedSticker, value);
    }
    public string? Filter
    {
        get => _filter;
        set => this.RaiseAndSetIfChanged(ref _filter, value);
    }
    /// <summary>
    /// Each read builds a new list from the latest search result.
    /// </summary>
    public IEnumerable<FileGroupM> Stickers => _searchResults.Value.ToList();
    private ReactiveCommand<Window, Unit>? _selectCmd;
    /// <summary>
    /// The command is built on first read and is enabled only while a sticker is selected.
    /// </summary>
    public ICommand SelectCmd => _selectCmd ??= ReactiveCommand.Create<Window, Unit>(
        SelectSticker,
        this.WhenAny(x => x.SelectedSticker, selectedSticker => SelectedSticker != null)
        );

    private Unit SelectSticker(Window win) {
        _logger.LogDebug($"Select sticker: {SelectedSticker!.Id} {SelectedSticker.Name}");
        win?.Close(SelectedSticker);
        return Unit.Default;
    }

    private ReactiveCommand<Window, Unit>? _cancelCmd;
    public ICommand CancelCmd => _cancelCmd ??= ReactiveCommand.Create<Window, Unit>(Cancel);
    private Unit Cancel(Window win) {
        _logger.LogDebug("Cancel select sticker");
        win?.Close(null);
        return Unit.Default;
    }

    /// <summary>
    /// A null filter matches as an empty string. Stickers with a null Name never match. For
    /// example, "Cat" matches "wildcat".
    /// </summary>
    private IEnumerable<FileGroupM> Find(string? filter) =>
        _stickers.Where(w => w.Name?.ToLower().Contains(filter?.ToLower() ?? String.Empty) == true);
}
