/*
 * Backs a search for objects inside map layers. Layers from the layers provider all go into Layers
 * and are also split between SelectedLayers and UnSelectedLayers; the add and remove commands and
 * SetSelectLayer move layers between those two lists. Each edit of FindText restarts a one-second
 * timer. When the timer fires, GetLayersObjects sends the text, the current user's map extent and
 * the selected layer ids to the geocoding service, then rebuilds LayerObjectSearches as one group
 * per layer. Picking a found object raises SelectedLayerObjectSearch, and closing or ClearAll
 * resets the text and the results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Models;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.LayerObjectSearch.Models;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Services.MapSurfer;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.ViewModels.Commands;
using ReactiveUI;

namespace IxleZo.Controls.LayerObjectSearch.ViewModels;

internal class LayerObjectSearchVM : ViewModelBase
{
    private readonly ILogger _logger;
    private readonly IGeocodingSearchService _geocodingSearchService;
    private readonly ILocalizationService _localizationService;
    private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ITimerService _timerService;
    private ObservableCollection<LayerM>? _layers;
    private ObservableCollection<LayerM>? _selectedLayers;
    private ObservableCollection<LayerM>? _unSelectedLayers;

    private LayerM? _selectedLayer;
    private LayerObjectSearchM? _selectedObject;
    private string? _findText;
    private bool _visibleProgress;
    private bool _isOpen;
    private bool _canLayersChange;
    private ICommand? _addLayerCmd;
    private ICommand? _removeLayerCmd;



    public LayerObjectSearchVM(
        ILogger<LayerObjectSearchVM> logger,
        IGeocodingSearchService geocodingSearchService,
        ILocalizationService localizationService,
        ICurrentUserProvider currentUserProvider,
        ITimerService timerService,
        IMapSurferLayersProvider mapSurferLayersProvider
    )
    {
        _logger = logger;
        _geocodingSearchService = geocodingSearchService;
        _localizationService = localizationService;
        _mapSurferLayersProvider = mapSurferLayersProvider;
        _currentUserProvider = currentUserProvider;
        _timerService = timerService;
        CanLayersChange = true;
        // The timer only ever calls GetLayersObjects. It starts disabled, so no search runs until
        // FindText changes.
        _timerService.InitTimer(GetLayersObjects, TimeSpan.FromMilliseconds(1000));
        _timerService.IsEnabled = false;
        Layers = new ObservableCollection<LayerM>();
        SelectedLayers = new ObservableCollection<LayerM>();
        UnSelectedLayers = new ObservableCollection<LayerM>();
        LayerObjectSearches = new ObservableCollection<LayerObjectsGroupM>();
    }


    public bool CanLayersChange
    {
        get => _canLayersChange;
        set => this.RaiseAndSetIfChanged(ref _canLayersChange, value);
    }

    public string? FindText
    {
        get => _findText;
        // Stop then Start restarts the countdown on every edit, even when the value is unchanged,
        // so a search runs one second after the last keystroke. For example, typing "abc" quickly
        // sends one query, not three.
        set
        {
            this.RaiseAndSetIfChanged(ref _findText, value);
            _timerService?.Stop();
            _timerService?.Start();
        }
    }

    public bool VisibleProgress
    {
        get => _visibleProgress;
        set => this.RaiseAndSetIfChanged(ref _visibleProgress, value);
    }

    public ObservableCollection<LayerM>? Layers
    {
        get => _layers;
        set => this.RaiseAndSetIfChanged(ref _layers, value);
    }

    public ObservableCollection<LayerM>? SelectedLayers
    {
        get => _selectedLayers;
        set => this.RaiseAndSetIfChanged(ref _selectedLayers, value);
    }

    public ObservableCollection<LayerM>? UnSelectedLayers
    {
        get => _unSelectedLayers;
        set => this.RaiseAndSetIfChanged(ref _unSelectedLayers, value);
    }

    public LayerM? SelectedLayer
    {
        get => _selectedLayer;
        set => this.RaiseAndSetIfChanged(ref _selectedLayer, value);
    }

    public ObservableCollection<LayerObjectsGroupM> LayerObjectSearches { get; }

    public object? SelectedObject
    {
        get => _selectedObject;
        // The bound control can hand over any item, including a group. Only a LayerObjectSearchM
        // is kept and raises the event; anything else clears the selection. The event fires on
        // every assignment of an object, even a repeated one.
        set
        {
            if (value == null)
            {
                _selectedObject = null;
            }
            else if (value is LayerObjectSearchM selected)
            {
                _selectedObject = selected;
                SelectedLayerObjectSearch?.Invoke(this, selected);
            }
            else
            {
                _selectedObject = null;
            }

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// The count is computed from the groups and never notifies by itself. Code that changes
    /// LayerObjectSearches must raise FindCount afterwards, as ClearAll and GetLayersObjects do.
    /// </summary>
    public int FindCount => LayerObjectSearches.Sum(w => w.Objects.Count());
    public bool HasServiceObjectsLayer { get; private set; }
    public event EventHandler<LayerObjectSearchM?>? SelectedLayerObjectSearch;

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // On close, the text and results are cleared before the new state is stored. Emptying
            // FindText restarts the timer, but the search returns at once on empty text.
            if (!value)
            {
                FindText = "";
                LayerObjectSearches.Clear();
                this.RaisePropertyChanged(nameof(FindText));
            }

            this.RaiseAndSetIfChanged(ref _isOpen, value);
        }
    }

    /// <summary>
    /// The command is created on first use and is enabled only while SelectedLayer is non-null.
    /// </summary>
    public ICommand AddLayerCmd => _addLayerCmd ??= ReactiveCommand.Create(
        AddLayer,
        this.WhenAny(x => x.SelectedLayer, selectedLayer => SelectedLayer != null
        ));

    private void AddLayer()
    {
        // The layer is looked up by id in Layers rather than used directly, so the same LayerM
        // instance that sits in UnSelectedLayers is the one moved.
        var layer = Layers.FirstOrDefault(w => w.Id == SelectedLayer.Id);
        UnSelectedLayers.Remove(layer);
        SelectedLayers.Add(layer);
    }

    public ICommand RemoveLayerCmd => _removeLayerCmd ??= new RelayCommand(RemoveLayer, CanRemoveLayer);

    private bool CanRemoveLayer(object? arg)
    {
        return CanLayersChange;
    }

    private void RemoveLayer(object obj)
    {
        // Execute can be called without consulting CanExecute, so the same rule is checked again
        // here. The argument is expected to be a LayerM from SelectedLayers.
        if (!CanRemoveLayer(obj))
        {
            return;
        }

        var layer = obj as LayerM;
        SelectedLayers.Remove(layer);
        UnSelectedLayers.Add(layer);
    }

    public void SetSelectLayer(Layer? serviceLayer)
    {
        // Layers without read access and layers already selected are ignored. A known unselected
        // layer is moved over; an unknown layer is wrapped and added to both SelectedLayers and
        // Layers. A null argument changes nothing but still raises both notifications.
        if (serviceLayer != null)
        {
            if (!serviceLayer.Access.Read)
            {
                return;
            }

            if (SelectedLayers.Any(w => w.Id == serviceLayer.Id))
            {
                return;
            }

            var layer = UnSelectedLayers.FirstOrDefault(w => w.Id == serviceLayer.Id);
            if (layer != null)
            {
                UnSelectedLayers.Remove(layer);
                SelectedLayers.Add(layer);
            }
            else
            {
                layer = new LayerM(serviceLayer);
                SelectedLayers.Add(layer);
                Layers.Add(layer);
            }
        }

        this.RaisePropertyChanged(nameof(SelectedLayers));
        this.RaisePropertyChanged(nameof(HasServiceObjectsLayer));
    }

    public void LoadAllLayers()
    {
        _logger.LogDebug("Load");
        // All three lists are rebuilt from scratch, so any earlier manual selection is lost.
        Layers.Clear();
        UnSelectedLayers.Clear();
        SelectedLayers.Clear();
        var layers = _mapSurferLayersProvider.GetLayers();
        foreach (var serviceLayer in layers)
        {
            var layer = new LayerM(serviceLayer);
            Layers.Add(layer);
            // A layer starts selected only when it has both ServiceObjects and Read access. For
            // example, a readable layer without ServiceObjects goes to UnSelectedLayers.
            if (serviceLayer.Access.ServiceObjects && serviceLayer.Access.Read)
            {
                SelectedLayers.Add(layer);
            }
            else
            {
                UnSelectedLayers.Add(layer);
            }
        }

        // This is true when any layer has ServiceObjects access, even if that layer is not
        // readable.
        HasServiceObjectsLayer = layers.Any(w => w.Access.ServiceObjects);
        this.RaisePropertyChanged(nameof(HasServiceObjectsLayer));
    }

    public void ClearAll()
    {
        // Emptying the text restarts the timer, but the pending search exits on empty text, so no
        // query is sent.
        FindText = string.Empty;
        SelectedObject = null;
        SelectedLayer = null;
        LayerObjectSearches.Clear();
        this.RaisePropertyChanged(nameof(FindCount));
    }

    /// <summary>
    /// This is an async void timer handler, so all failures are caught here. Stopping the timer
    /// first makes each pause in typing produce one query.
    /// </summary>
    private async void GetLayersObjects(object? sender, EventArgs e)
    {
        try
        {
            _logger.LogDebug("GetLayersObjects: " + FindText);
            _timerService?.Stop();
            if (string.IsNullOrEmpty(FindText))
            {
                return;
            }

            VisibleProgress = true;
            // The id sequence is deferred LINQ, so it reflects SelectedLayers at the moment the
            // service enumerates it.
            var selectedIds = SelectedLayers.Select(w => w.Id);
            var objects = await _geocodingSearchService.GetAddresses(
                FindText,
                _currentUserProvider.GetCurrentUser().MapExtent,
                selectedIds);
            // Old results are replaced only after the await succeeds, so after an error the
            // previous results stay on screen.
            LayerObjectSearches.Clear();
            foreach (var addresses in objects)
            {
                // Result groups without a layer id are dropped.
                if (addresses.LayerId.HasValue)
                {
                    var searchM = new LayerObjectsGroupM
                    {
                        LayerId = addresses.LayerId.Value, LayerName = addresses.Layer
                    };

                    var list = new List<LayerObjectSearchM>();
                    foreach (var item in addresses.Items)
                    {
                        // Title falls back to Label when it is missing. Lat and Lon stay null for
                        // items without a point.
                        list.Add(new LayerObjectSearchM
                        {
                            Id = item.PkId,
                            Label = item.Label,
                            Title = item.Title ?? item.Label,
                            SubTitle = item.SubTitle,
                            LayerId = addresses.LayerId,
                            LayerName = addresses.Layer,
                            Lat = item.Point?.Lat,
                            Lon = item.Point?.Lon
                        });
                    }

                    searchM.Objects = list;
                    LayerObjectSearches.Add(searchM);
                }
            }

            // Reached only on success; the catch blocks hide the progress after an error or cancellation.
            VisibleProgress = false;
        }
        catch (OperationCanceledException)
        {
            VisibleProgress = false;
        }
        catch (Exception ex)
        {
            VisibleProgress = false;
            _logger.LogError(ex, "Error in GetLayersObjects");
        }

        // This is raised after success, failure and the early return on empty text alike.
        this.RaisePropertyChanged(nameof(FindCount));
    }
}
