/*
 * Backs the REST layers window. On Load it pulls base layers and grouped REST layers from the map
 * layer provider, and splits each group into layer, dictionary and table groups by system code. It
 * then exposes filtered views that are recomputed whenever Filter or TabItemIndex changes. The
 * base layer choice is restored from settings, and every assignment of SelectedBaselayer writes it
 * back and raises ChangeBaselayer. Commands open a layer's object window through the dialog
 * service and report failures in an error message box. Load must run before the view properties,
 * DisableLayers or SetCheckLayers are used, because the result helpers and source lists are
 * created there.
 */
using ActiveMapLayersRestAPI.Models.Result;
using Avalonia.Controls;
using IxleZo.Models.Enums;
using IxleZo.Models.Settings;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IxleZo.Services.MapSurfer.Models;
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Services.SettingsManagerService;
using DesktopCoreLib.Services.LocalizationService;


namespace IxleZo.Controls.RestLayers.ViewModels
{
    /// <summary>
    /// ViewModels for (restLayers) window 
    /// </summary>
    internal class RestLayersVM : ViewModelBase
    {
        private readonly ILogger<RestLayersVM> _logger;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly ISettingsManagerService _settingsManagerService;
        /// <summary>
        /// Localization lookup, indexed by key to get the message box title.
        /// </summary>
        private readonly ILocalizationService _ls;

        public RestLayersVM(ILogger<RestLayersVM> logger, 
               IDialogOpenService dialogOpenService, 
               IMapSurferLayersProvider mapSurferLayersProvider, 
               ISettingsManagerService settingsManagerService,
               ILocalizationService ls)
        {
            _logger = logger;
            _settingsManagerService = settingsManagerService;
            _dialogOpenService = dialogOpenService;
            _mapSurferLayersProvider = mapSurferLayersProvider;
            _ls = ls;
        }

        /// <summary>
        /// Starts as an empty string; the result pipelines call Trim on it, so it must not be set
        /// to null.
        /// </summary>
        private string _filter = "";
        public ObservableCollection<LayerGroup> GroupLayers { get; private set; }

        /// <summary>
        /// Each helper holds the last value emitted by a pipeline built in Load, and stays null
        /// until Load runs.
        /// </summary>
        private ObservableAsPropertyHelper<IEnumerable<LayerGroup>> _layersResults;

        private ObservableAsPropertyHelper<IEnumerable<LayerGroup>> _dataTablesResults;

        private ObservableAsPropertyHelper<IEnumerable<LayerGroup>> _dictionaryesResults;    

        public string Filter
        {
            get => _filter;
            set
            {
                this.OnPropertyChanged(ref _filter, value, () => Filter);
                // Raises change notifications for the three views on top of the reactive pipelines
                // re-running.
                RefreshViews();
            }
        }


        /// <summary>
        /// Per-tab source lists built by Load, holding only groups with at least one layer of the
        /// matching system code.
        /// </summary>
        private IEnumerable<LayerGroup> _layerByGroupsView;

        private IEnumerable<LayerGroup> _dictionaryByGroupsView;

        private IEnumerable<LayerGroup> _datatableByGroupsView;


        private ObservableCollection<Baselayer> _baselayers;

        public ObservableCollection<Baselayer> Baselayers => _baselayers;

        private int _tabItemIndex = 0;

        /// <summary>
        /// Chooses which source list Find and GetCollectionView read: 0 for layers, 1 for data
        /// tables, any other value for dictionaries.
        /// </summary>
        public int TabItemIndex
        {
            get => _tabItemIndex;
            set
            {
                this.OnPropertyChanged(ref _tabItemIndex, value, () => TabItemIndex);
                RefreshViews();
            }
        }

        private Baselayer _selectedBaselayer = null;
        public Baselayer SelectedBaselayer
        {
            get => _selectedBaselayer;
            // SaveSelectedBaselayer and ChangeBaselayer run after every assignment whatever the
            // value; null is passed to handlers but not saved.
            set
            {               
                this.OnPropertyChanged(ref _selectedBaselayer, value, () => SelectedBaselayer);
                SaveSelectedBaselayer();
                ChangeBaselayer?.Invoke(this, _selectedBaselayer);
            }
        }


        /// <summary>
        /// All three view properties are fed by Find, which reads the current tab's list, so they
        /// carry the same groups at any moment; with TabItemIndex 1, each returns the data table
        /// groups.
        /// </summary>
        public IEnumerable<LayerGroup> LayerByGroupsView => _layersResults.Value;          

        public IEnumerable<LayerGroup> DictionaryByGroupsView => _dictionaryesResults.Value;

        public IEnumerable<LayerGroup> DatatableByGroupsView => _dataTablesResults.Value;

        public void Load()
        {
            // Loaded first; this can assign SelectedBaselayer, which saves settings and raises
            // ChangeBaselayer during loading.
            ReloadBaselayers();

            GroupLayers = new ObservableCollection<LayerGroup>(_mapSurferLayersProvider.GetGrouppedLayers());

            List<LayerGroup> resultLyr = new List<LayerGroup>();
            List<LayerGroup> resultDic = new List<LayerGroup>();
            List<LayerGroup> resultTbl = new List<LayerGroup>();

            // Each source group becomes up to three new groups with the same name, one per system
            // code, and layers with any other code are dropped. A group with two LAYERS items and
            // one TABLES item yields a two-layer group in resultLyr, a one-layer group in
            // resultTbl and nothing in resultDic.
            foreach (LayerGroup lg in GroupLayers)
            {
                LayerGroup layersGroup = new LayerGroup(lg?.Name, false);
                LayerGroup dictionariesGroup = new LayerGroup(lg?.Name, false);
                LayerGroup tablesGroup = new LayerGroup(lg?.Name, false);
                                
                foreach (RestLayer item in lg.Layers)
                {
                    // Clearing the selection keeps OpenSelectedLayerTable from picking up a
                    // selection left over from an earlier load.
                    item.IsSelected = false;

                    switch (item.SystemCode)
                    {
                        case SystemCode.LAYERS:
                            layersGroup.AddLayer(item);
                            break;
                        case SystemCode.DICTIONARIES:
                            dictionariesGroup.AddLayer(item);
                            break;
                        case SystemCode.TABLES:
                            tablesGroup.AddLayer(item);
                            break;
                        default:
                            break;
                    }                  
                }

                if (layersGroup.Layers.Count != 0)
                {
                    resultLyr.Add(layersGroup);
                }

                if (dictionariesGroup.Layers.Count != 0)
                {
                    resultDic.Add(dictionariesGroup);
                }

                if (tablesGroup.Layers.Count != 0)
                {
                    resultTbl.Add(tablesGroup);
                }
            }

            _layerByGroupsView = resultLyr;
            _dictionaryByGroupsView = resultDic;
            _datatableByGroupsView = resultTbl;
            // WhenAnyValue emits once on subscription and again on each change of Filter or
            // TabItemIndex. The tab index only triggers the recomputation, and only the trimmed
            // filter reaches Find. Results are delivered on the UI thread scheduler.
            _layersResults = this
                .WhenAnyValue(x => x.Filter,
                              x => x.TabItemIndex)
                        .Select(filter => filter.Item1.Trim())
                        .Select(Find)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .ToProperty(this, nameof(LayerByGroupsView));
           

            _dataTablesResults = this
                .WhenAnyValue(x => x.Filter,
                              x => x.TabItemIndex)
                        .Select(filter => filter.Item1.Trim())
                        .Select(Find)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .ToProperty(this, nameof(DatatableByGroupsView));


            _dictionaryesResults = this
                .WhenAnyValue(x => x.Filter,
                              x => x.TabItemIndex)
                        .Select(filter => filter.Item1.Trim())
                        .Select(Find)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .ToProperty(this, nameof(DictionaryByGroupsView));
          
            
            // Tells bindings that the collection and the freshly created view helpers have been
            // replaced.
            this.RaisePropertyChanged(nameof(GroupLayers));
            this.RaisePropertyChanged(nameof(LayerByGroupsView));           
            this.RaisePropertyChanged(nameof(DictionaryByGroupsView));            
            this.RaisePropertyChanged(nameof(DatatableByGroupsView));

        }

        /// <summary>
        /// Disable cheked resrt layers
        /// </summary>
        public IEnumerable<int> DisableLayers()
        {
            // Walks every layer of the groups now in LayerByGroupsView, meaning the current tab's
            // groups that still match the filter. Checked layers are unchecked, and their IDs are
            // returned so SetCheckLayers can restore them later.
            List<int> uncheckedIds = new List<int>();          
            foreach (RestLayer lyr in LayerByGroupsView.SelectMany(w => w.Layers)
                .Where(w => w.IsChecked))
            {
                lyr.IsChecked = false;
                uncheckedIds.Add(lyr.ID);
            }

            return uncheckedIds;
        }

        public void SetCheckLayers(IEnumerable<int> ids)
        {
            // A null argument leaves every layer unchanged. Contains is evaluated once per layer,
            // so passing a materialized list avoids re-running a lazy query.
            if (ids != null)
            {
                foreach (RestLayer lyr in LayerByGroupsView.SelectMany(w => w.Layers))
                {
                    if (ids.Contains(lyr.ID))
                    {
                        // Setting false before true means a layer that is already checked still
                        // receives an assignment that changes its value.
                        lyr.IsChecked = false;
                        lyr.IsChecked = true;
                    }
                }
            }
        }

        #region commands

        private ICommand _filterClearCmd;
        /// <summary>
        /// Each command is built on first read and cached in its backing field.
        /// </summary>
        public ICommand FilterClearCmd => _filterClearCmd ??= ReactiveCommand.Create(FilterClear);

        private void FilterClear() => Filter = "";

        private ICommand _closeCmd;
        /// <summary>
        /// The window to close arrives as the command parameter.
        /// </summary>
        public ICommand CloseCmd => _closeCmd ??= ReactiveCommand.Create<Window>(Close);

        private void Close(Window window) => window.Close();

        private ICommand _openLayerTableCmd;
        public ICommand OpenLayerTableCmd => _openLayerTableCmd ??= ReactiveCommand.CreateFromTask<RestLayer>(OpenLayerTable);

        private async Task OpenLayerTable(RestLayer restLayer)
        {
            try
            {
                 await _dialogOpenService.ShowLayerObjectsWindow(restLayer.ID);
            }
            catch (Exception ex)
            {
                // Errors from the dialog service don't propagate. They are shown in a message box
                // titled with the localized "Error" text and owned by the active window.
                await _dialogOpenService.Show(ex.Message, _ls["Error"],
                    EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
            }           
        }

        private IEnumerable<LayerGroup> GetCollectionView() 
        {
            // Tab 0 maps to layers, tab 1 to data tables, and every other index, including
            // negatives, to dictionaries.
            if (TabItemIndex == 0)
            {
                return _layerByGroupsView;
            }
            else if (TabItemIndex == 1)
            {
                return _datatableByGroupsView;
            }
            else
            {
                return _dictionaryByGroupsView;
            }
        
        }

        private ICommand _openSelectedLayerTableCmd;
        /// <summary>
        /// Open selected layer attribute table
        /// </summary> 
        public ICommand OpenSelectedLayerTableCmd => _openSelectedLayerTableCmd ??= ReactiveCommand.CreateFromTask(OpenSelectedLayerTable);

        private async Task OpenSelectedLayerTable()
        {
            RestLayer selectedLayer = null;
            try
            {
                // Searches the current tab's source list rather than the filtered view. Within
                // each group it reads LayersView, so layers hidden by the filter last applied to
                // that group are skipped.
                foreach (LayerGroup layerGroup in GetCollectionView())
                {
                

                    foreach (RestLayer layer in layerGroup.LayersView)
                    {
                        if (layer.IsSelected)
                        {
                            selectedLayer = layer;
                            // The first selected layer wins, and the outer check below stops the
                            // group loop too; if nothing is selected, no window opens.
                            break;
                        }
                    }

                    if (selectedLayer != null)
                    {
                        break;
                    }
                }
              
                if (selectedLayer != null)
                {
                    await _dialogOpenService.ShowLayerObjectsWindow(selectedLayer.ID);
                }             
            }
            catch (Exception ex)
            {
                await _dialogOpenService.Show(ex.Message, _ls["Error"],
                    EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
            }
        }

        #endregion

        #region events

        public event EventHandler<Baselayer> ChangeBaselayer;

        /// <summary>
        /// Save select base (server) layer setings
        /// </summary>
        private void SaveSelectedBaselayer()
        {
            // With no selection, the stored setting is left as it was.
            if(_selectedBaselayer == null)
            {
                return;
            }

            // Read-modify-write: fetch the whole settings object, change one field, and hand it
            // back.
            SettingsM settings = _settingsManagerService.GetSettings();
            settings.SelectBaselayerId = _selectedBaselayer.Id;
            _settingsManagerService.UpdateSettings(settings);
        }

        #endregion

        /// <summary>
        /// Makes bindings re-read the three view properties right after Filter or TabItemIndex is
        /// set.
        /// </summary>
        private void RefreshViews()
        {
            this.RaisePropertyChanged(nameof(LayerByGroupsView));
            this.RaisePropertyChanged(nameof(DatatableByGroupsView));
            this.RaisePropertyChanged(nameof(DictionaryByGroupsView));
        }

        private IEnumerable<LayerGroup> Find(string filter)
        {
            // The query is deferred. The Where step assigns the filter to each group as a side
            // effect and keeps a group only if its LayersView still has entries. These assignments
            // happen each time the result is enumerated, not when Find is called.
            return GetCollectionView()
                .Where(w =>
                {
                    w.Filter = filter;
                    return w.LayersView.Any();
                });
        }

        private void ReloadBaselayers()
        {
            // Created once and afterwards cleared and refilled, so bindings keep the same
            // collection instance across reloads.
            if (_baselayers == null)
            {
                _baselayers = new ObservableCollection<Baselayer>();
            }

            _baselayers.Clear();
            foreach (Baselayer baselayer in _mapSurferLayersProvider.GetBaselayers())
            {
                _baselayers.Add(baselayer);
            }

            this.RaisePropertyChanged(nameof(Baselayers));

            SettingsM settings = _settingsManagerService.GetSettings();
            // The saved id wins only if it is still among the loaded base layers. A saved 7 with
            // loaded ids 3 and 7 selects 7; with 3 and 5 it falls back to the Main desktop layer,
            // then the first layer, then null when the list is empty.
            if(settings.SelectBaselayerId.HasValue && _baselayers.Any(w=>w.Id == settings.SelectBaselayerId.Value)) 
            {
                SelectedBaselayer = _baselayers.FirstOrDefault(w => w.Id == settings.SelectBaselayerId.Value);
            }
            else
            {
                SelectedBaselayer = _baselayers.FirstOrDefault(w => w.Devices.DesktopCrossPlatform.Main) ?? _baselayers.FirstOrDefault();
            }
        }
    }
}
