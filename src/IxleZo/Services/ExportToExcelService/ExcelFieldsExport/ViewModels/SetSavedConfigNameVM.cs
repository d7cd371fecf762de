/*
 * Backs the dialog that asks for a saved selection's name: Name starts with the passed value, and
 * the IDataErrorInfo indexer reports a message when it matches an existing name. ApplyCmd is
 * enabled only for a non-blank name without an error and closes with true; CancelCmd closes with
 * false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels;
internal class SetSavedConfigNameVM : ViewModelBase, IDataErrorInfo
{
    public SetSavedConfigNameVM(string name, IEnumerable<string> existNames)
    {
        _name = name;
        _existNames = existNames;
    }

    private string _name;

    public string Name
    {
        get => _name;
        set => this.OnPropertyChanged(ref _name, value, () => Name);
    }
    private readonly IEnumerable<string> _existNames;

    private ReactiveCommand<Window, Unit> _applyCmd;

    public ReactiveCommand<Window, Unit> ApplyCmd =>
        _applyCmd ??= ReactiveCommand.Create<Window>(Apply, this.WhenAny(w => w.Name, _ => CanApply()));

    /// <summary>
    /// Reads the same indexer the binding uses, so the button state and the shown message agree.
    /// </summary>
    private bool CanApply() => !string.IsNullOrWhiteSpace(_name) && string.IsNullOrWhiteSpace(this["Name"]);

    private void Apply(Window window)
    {
        if (!CanApply()) return;
        window.Close(true);
    }

    private ReactiveCommand<Window, Unit> _cancelCmd;

    public ReactiveCommand<Window, Unit> CancelCmd => _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);

    private void Cancel(Window window) => window.Close(false);

    public string Error => this["Name"];

    public string this[string columnName]
    {
        get
        {
            if (columnName == "Name")
            {
                // Without a name list, every name passes.
                if (_existNames == null) return "";
                // Both sides are lower-cased and trimmed, so " Report " and "report" clash; a null
                // Name becomes "" and null existing names never match.
                var name = Name?.ToLower()?.Trim() ?? "";
                if (_existNames.Any(w => w?.ToLower()?.Trim()?.Equals(name) == true))
                    return "Конфигурация с таким названием уже существует";
            }

            return "";
        }
    }
}
