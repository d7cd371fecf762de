/*
 * Drives the column-selection dialog for a task export. Saved selections are loaded through
 * ExcelFieldsExportConfigVM, the current checkboxes live in ExportFieldsM, and the whole list is
 * written back after each add, rename, edit, remove or apply. Choosing a SelectedConfig pushes its
 * flags into ExportFieldsM. Saving goes the other way: a config is taken from
 * ExportFieldsM.GetConfig() and put into Configs. The entry with IsSystem set records the last
 * applied selection, is kept out of ConfigsView, and is replaced in place on each Apply; names for
 * add and rename come from a modal SetSavedConfigNameV dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Views;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using ReactiveUI;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels;

internal class ExcelFieldsExportVM: ViewModelBase
{
    public ExcelFieldsExportVM(IEnumerable<CustomField> customFields,
                               ICurrentUserProvider     currentUserProvider,
                               ILocalizationService     localizationService,
                               IDialogOpenService       dialogOpenService,
                               bool                     forScheduleExport = false)
    {
        _localizationService = localizationService;
        _dialogOpenService = dialogOpenService;
        // The same forScheduleExport flag goes both to the config store and, below, to
        // ExportFieldsM.
        _configVM = new ExcelFieldsExportConfigVM(currentUserProvider, forScheduleExport);
        var configs = _configVM.LoadConfig();

        // The first system entry, if there is one, restores the checkboxes from the last applied
        // export; with none, ExportFieldsM keeps the state it was built with.
        var systemConfig = configs.FirstOrDefault(w => w.IsSystem);

        // Configs holds every entry, the system one included; ConfigsView is the filtered sequence
        // without it.
        _configs = new ObservableCollection<ExcelFieldsConfig>(configs);
        ExportFieldsM = new ExportFieldsM(customFields, forScheduleExport);

        if (systemConfig != null)
        {
            ExportFieldsM.UpdateFields(systemConfig);
        }


        // ExportFieldsM is an auto-property with no change notification, so the change is raised
        // by hand once it has been assigned.
        this.RaisePropertyChanged(nameof(ExportFieldsM));
    }

    private readonly ILocalizationService _localizationService;
    private readonly IDialogOpenService _dialogOpenService;

    private ExcelFieldsConfig _selectedConfig;
    private readonly ObservableCollection<ExcelFieldsConfig> _configs;


    public ObservableCollection<ExcelFieldsConfig> Configs => _configs;
    /// <summary>
    /// This is recomputed on each read, so changes to Configs are followed by raising ConfigsView
    /// so that bindings read it again.
    /// </summary>
    public IEnumerable<ExcelFieldsConfig> ConfigsView => GetExcelFields();

    public ExcelFieldsConfig SelectedConfig
    {
        get => _selectedConfig;
        set
        {
            this.OnPropertyChanged(ref _selectedConfig, value, () => SelectedConfig);
            // This runs after the field is stored, so UpdateFields gets the new value; setting
            // null, as RemoveConfig does, passes null through as well.
            ExportFieldsM.UpdateFields(_selectedConfig);
        }
    }

    public ExportFieldsM ExportFieldsM { get; set; }
    private readonly ExcelFieldsExportConfigVM _configVM;


    /// <summary>
    /// Yields the Data of each checked custom field in AllCustomFields order, evaluated only when
    /// enumerated.
    /// </summary>
    public IEnumerable<CustomField> GetExportCustomFields() =>
        ExportFieldsM
           .AllCustomFields
           .Where(w => w.IsChecked)
           .Select(w => w.Data);

    private ReactiveCommand<Window, Unit> _applyClickCmd;
    public ReactiveCommand<Window, Unit> ApplyClickCmd => _applyClickCmd ??= ReactiveCommand.Create<Window>(Apply);

    /// <summary>
    /// Saves the current checkboxes as the system entry before closing with a true result; Cancel
    /// closes with false and saves nothing.
    /// </summary>
    private void Apply(Window view)
    {
        EditConfig(true);
        view.Close(true);
    }

    private ReactiveCommand<Window, Unit> _cancelClickCmd;
    public ReactiveCommand<Window, Unit> CancelClickCmd => _cancelClickCmd ??= ReactiveCommand.Create<Window>(Cancel);

    private void Cancel(Window view)
    {
        view.Close(false);
    }


    private ReactiveCommand<Unit, Unit> _unchekedCustomFieldsCmd;

    public ReactiveCommand<Unit, Unit> UnchekedCustomFieldsCmd =>
        _unchekedCustomFieldsCmd ??= ReactiveCommand.Create(UnchekedCustomFields);

    /// <summary>
    /// Only the custom fields are cleared; the standard columns keep their state.
    /// </summary>
    private void UnchekedCustomFields()
    {
        foreach (var item in ExportFieldsM.AllCustomFields)
        {
            item.IsChecked = false;
        }
    }

    private ReactiveCommand<Window, Unit> _addConfigCmd;

    public ReactiveCommand<Window, Unit> AddConfigCmd =>
        _addConfigCmd ??= ReactiveCommand.CreateFromTask<Window>(AddConfig);

    private async Task AddConfig(Window window)
    {
        // The config is taken before the name dialog opens, so it holds the checkboxes as they
        // were when Add was pressed.
        var config = ExportFieldsM.GetConfig();

        var setNameView = new SetSavedConfigNameV();
        // Duplicate names are checked against every entry, including the
        // system entry's name.
        var vm = new SetSavedConfigNameVM("", Configs.Select(w => w.Name));
        setNameView.DataContext = vm;
        var isOk = await setNameView.ShowDialog<bool>(window);

        if (isOk)
        {
            config.Name = vm.Name;
            Configs.Add(config);
            // If the list was empty before this add, the new entry becomes selected, which also
            // reloads it into ExportFieldsM.
            if (Configs.Count == 1) SelectedConfig = config;
            _configVM.SaveConfig(Configs);
            await _dialogOpenService.Show(_localizationService.Loc("AddedNewExportSetting"),
                                          _localizationService.Loc("Creating")
                                        , EMessageBoxButton.OK
                                        , EMessageBoxImage.Information
                                        , window);
        }


        // These notifications run whether or not the dialog was confirmed.
        this.RaisePropertyChanged(nameof(Configs));
        this.RaisePropertyChanged(nameof(ConfigsView));
    }

    private ReactiveCommand<Window, Unit> _removeConfigCmd;

    /// <summary>
    /// CanExecute follows SelectedConfig through WhenAny, so remove, rename and edit stay disabled
    /// until an entry is selected; each method checks CanEdit again before acting.
    /// </summary>
    public ReactiveCommand<Window, Unit> RemoveConfigCmd =>
        _removeConfigCmd ??= ReactiveCommand.CreateFromTask<Window>(RemoveConfig,
                                                                    this.WhenAny(w => w.SelectedConfig,
                                                                                 _ => CanEdit()));

    private async Task RemoveConfig(Window window)
    {
        if (!CanEdit()) return;
        // The selection is cleared after removal, which disables the commands that depend on
        // CanEdit.
        Configs.Remove(SelectedConfig);
        SelectedConfig = null;
        _configVM.SaveConfig(Configs);

        await _dialogOpenService.Show(_localizationService.Loc("ExportSettingDeleted"),
                                      _localizationService.Loc("TitleDelete")
                                    , EMessageBoxButton.OK
                                    , EMessageBoxImage.Information
                                    , window);

        this.RaisePropertyChanged(nameof(Configs));
        this.RaisePropertyChanged(nameof(ConfigsView));
    }


    public ReactiveCommand<Window, Unit> RenameConfigCmd =>
        _renameConfigCmd ??= ReactiveCommand.CreateFromTask<Window>(RenameConfig,
                                                                    this.WhenAny(w => w.SelectedConfig,
                                                                                 _ => CanEdit()));

    private ReactiveCommand<Window, Unit> _renameConfigCmd;

    private async Task RenameConfig(Window window)
    {
        if (!CanEdit()) return;
        var setNameView = new SetSavedConfigNameV();
        // The selected entry's own name is left out of the duplicate list, so confirming the
        // unchanged name is accepted.
        var vm = new SetSavedConfigNameVM(SelectedConfig.Name, Configs.Where(w => w != SelectedConfig).Select(w => w.Name));
        setNameView.DataContext = vm;
        var isOk = await setNameView.ShowDialog<bool>(window);

        if (isOk)
        {
            SelectedConfig.Name = vm.Name;
            _configVM.SaveConfig(Configs);

            // Name raises its own change event; SelectedConfig is raised as well so that bindings
            // displaying the selected entry refresh.
            this.RaisePropertyChanged(nameof(SelectedConfig));
        }
    }

    public ReactiveCommand<Window, Unit> EditConfigCmd =>
        _editConfigCmd ??= ReactiveCommand.CreateFromTask<Window>(EditConfig,
                                                                  this.WhenAny(w => w.SelectedConfig,
                                                                               _ => CanEdit()));

    private ReactiveCommand<Window, Unit> _editConfigCmd;

    private bool CanEdit() => SelectedConfig != null;


    /// <summary>
    /// Wraps the synchronous EditConfig(false) for the command and then shows a confirmation;
    /// exceptions reach the command unchanged.
    /// </summary>
    private async Task EditConfig(Window window)
    {
        try
        {
            if (!CanEdit()) return;
            EditConfig(false);

            await _dialogOpenService.Show(_localizationService.Loc("ExportSettingUpdated"),
                                          _localizationService.Loc("Updated")
                                        , EMessageBoxButton.OK
                                        , EMessageBoxImage.Information
                                        , window);
            
            this.RaisePropertyChanged(nameof(SelectedConfig));
        }
        catch (Exception)
        {
            throw;
        } 
        
    }


    /// <summary>
    /// Puts a freshly taken config in place of an existing entry rather than changing that entry.
    /// True targets the system entry and adds one if it is missing; false targets SelectedConfig.
    /// The replacement keeps the index, so with Configs [A, System, B] an Apply puts the new system
    /// config at index 1.
    /// </summary>
    private void EditConfig(bool isSystem)
    {
        var newConfig = ExportFieldsM.GetConfig();
        newConfig.IsSystem = isSystem;
        if (isSystem)
        {
            // This fixed name is set on every system entry, which never shows in ConfigsView.
            newConfig.Name = "SystemConfig";
            var sysConf = Configs.FirstOrDefault(w => w.IsSystem);
            if (sysConf == null)
            {
                // On the first Apply with no system entry yet, the new one is appended at the end.
                Configs.Add(newConfig);
            }
            else
            {
                var index = Configs.IndexOf(sysConf);
                Configs.Remove(sysConf);
                Configs.Insert(index, newConfig);
                this.RaisePropertyChanged(nameof(ConfigsView));
            }
        }
        else
        {
            // Keeps the user's name and position; assigning SelectedConfig afterwards points the
            // selection at the new object and reloads ExportFieldsM from it.
            newConfig.Name = SelectedConfig.Name;
            var index = Configs.IndexOf(SelectedConfig);
            Configs.Remove(SelectedConfig);
            Configs.Insert(index, newConfig);
            this.RaisePropertyChanged(nameof(ConfigsView));
            SelectedConfig = newConfig;
        }


        // Both branches end by saving the whole list, system entry included.
        _configVM.SaveConfig(Configs);
    }

    private IEnumerable<ExcelFieldsConfig> GetExcelFields() => Configs.Where(w => !w.IsSystem);
}
