/*
 * Shows one layer's objects as a paged, sortable, filterable table, 50 rows at a time, and lets
 * the user open, create and delete those objects. Each load goes through LoadItems:
 * GetRequestParams builds a request from the page, sort and filters, FillItems puts the returned
 * features into a rebuilt DataTable, and a second request gets the total count that Pages is based
 * on. Load must run first, because it builds the columns, the sort options and the first filter
 * row, and selecting the default sort option starts the first load. Filter edits only flip
 * HasChange, which makes the apply command check again whether it may run. Nothing reloads until
 * the user applies the filters.
 */
using ActiveMapLayersRestAPI.Models;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.LayersDataEdit.Models;
using IxleZo.LayersDataEdit.Tools;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using IxleZo.Tools;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;
using Avalonia.Controls;

namespace IxleZo.LayersDataEdit.ViewModels
{
	/// <summary>
	/// View model for a table of child objects of one layer, limited to the rows that match the
	/// given ChildFilterM value.
	/// </summary>
	internal class LayerChildItemsVM : ViewModelBase
	{
		#region Fields

		/// <summary>
		/// Page size, used both as the request Limit and to count pages: 120 objects give
		/// Ceiling(120 / 50.0) = 3 pages.
		/// </summary>
		private const int LIMIT_IN_PAGE = 50;

		private readonly ILogger<LayerChildItemsVM> _logger;
		private readonly IServiceProvider _serviceProvider;
		private readonly ILayersService _layersService;
		private readonly IDialogOpenService _dialogWindowsService;
		private readonly ILocalizationService _ls;
		private readonly IProgressBarService _progressBarService;
		private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
		/// <summary>
		/// Its RefValue is the fixed condition that every request carries on top of the user's
		/// filters.
		/// </summary>
		private readonly ChildFilterM _childFilter;
		/// <summary>
		/// Layer field whose Id equals LayerRefFieldId, or null if there is none. Its Id is passed
		/// to each new ItemFilterM.
		/// </summary>
		private readonly LayerField _filterField;
		/// <summary>
		/// Layer field whose Id equals LayerRefRealValueFiledId. When it is null, BuildFilter adds
		/// no child condition.
		/// </summary>
		private readonly LayerField _realValueFilterField;
		private readonly IMapSurferLayersProvider _restLayers;
		private readonly ICurrentUserProvider _currentUserProvider;
		private readonly IViewsService _viewsService;

		private readonly Layer _layer;

		/// <summary>
		/// Map extent handed to the editor that OpenSelectRow opens. It stays null until
		/// SetInitMapExtent is called.
		/// </summary>
		private double[] _initMapExtent;
		private DataTable _items;
		private int _pageNumber;

		private ObservableCollection<ItemFilterBaseM> _filters;
		private ObservableCollection<object> _selectedItems;

		/// <summary>
		/// Field type of each table column, keyed by column name. CreateTable rebuilds it, and
		/// FillItems reads it to convert cell values.
		/// </summary>
		private Dictionary<string, LayerFieldType> _fieldTypes;

		/// <summary>
		/// 0 means ascending and any other value descending, as read by GetRequestParams.
		/// </summary>
		private int _sortDirection;
		/// <summary>
		/// Only its changes matter, not its value: every filter edit flips it so that
		/// ApplyFilterCmd checks its can-execute again.
		/// </summary>
		private bool _hasChange;
		#endregion Fields

		#region Properties

		public ObservableCollection<SortOption> SortOptions { get; } = new ObservableCollection<SortOption>();

		#endregion Properties

		#region Constructors

		/// <summary>
		/// Конструктор
		/// </summary>
		public LayerChildItemsVM(Layer layer, ChildFilterM childFilter, IServiceProvider serviceProvider, IProgressBarService progressBarService)
		{
			_layer = layer;
			// Only childFilter is checked for null, because BuildFilter and Create read it on
			// every use.
			_childFilter = childFilter ?? throw new ArgumentNullException(nameof(childFilter));
			_serviceProvider = serviceProvider;
			_progressBarService = progressBarService;

			_restLayers = _serviceProvider.GetService<IMapSurferLayersProvider>()!;
			_layersService = serviceProvider.GetService<ILayersService>()!;
			_logger = serviceProvider.GetService<ILogger<LayerChildItemsVM>>()!;
			_dialogWindowsService = serviceProvider.GetService<IDialogOpenService>()!;
			_ls = serviceProvider.GetService<ILocalizationService>()!;
			_layersDictionaryesProvider = serviceProvider.GetService<ILayersDictionaryesProvider>()!;
			_currentUserProvider = serviceProvider.GetService<ICurrentUserProvider>()!;
			_viewsService = serviceProvider.GetService<IViewsService>()!;

			// Both lookups run once here, so later changes to the layer's fields do not affect
			// them.
			_filterField = _layer.Fields.FirstOrDefault(w => w.Id == _childFilter.LayerRefFieldId);
			_realValueFilterField = _layer.Fields.FirstOrDefault(w => w.Id == _childFilter.LayerRefRealValueFiledId);

			_filters = new ObservableCollection<ItemFilterBaseM>();
			// Goes through the property so that bindings see page 1 from the start. ApplyFilter
			// also resets to 1.
			PageNumber = 1;
			_selectedItems = new ObservableCollection<object>();
		}

		#endregion Constructors

		#region Binding Properties

		/// <summary>
		/// Загруженные данные слоя
		/// </summary>
		public DataTable Items => _items;

		/// <summary>
		/// Количество загруженных объектов слоя без учета фильтра
		/// </summary>
		public int ObjectsCount { get; private set; }

		/// <summary>
		/// Количество страниц
		/// </summary>
		public int Pages => (int)Math.Ceiling(ObjectsCount / (double)LIMIT_IN_PAGE);

		/// <summary>
		/// Текущая страница
		/// </summary>
		public int PageNumber
		{
			// Page numbers start at 1. MovePage moves it by one, and every request sends it as
			// PageNumber.
			get => _pageNumber;
			set => OnPropertyChanged(ref _pageNumber, value);
		}

		/// <summary>
		/// Выбранное значение сортировки
		/// </summary>
		public SortOption SelectedSortOptions
		{
			// The checked option counts as the selected one. If several are checked, the first one
			// wins.
			get => SortOptions.FirstOrDefault(w => w.IsChecked);
			set
			{
				// Only sets the new option to checked; it does not uncheck the option that was
				// selected before.
				if (value != null) value.IsChecked = true;
				this.RaisePropertyChanged(nameof(SelectedSortOptions));
				// Starts a reload and does not wait for it. During Load, this is the call that
				// fetches the first page.
				LoadItems();
			}
		}

		/// <summary>
		/// Измение направления сортировки
		/// </summary>
		public int SortDirection
		{
			get => _sortDirection;
			set
			{
				// Every change, even to the same value, reloads the current page in the new order.
				OnPropertyChanged(ref _sortDirection, value);
				LoadItems();
			}
		}

		/// <summary>
		/// Текущий слой
		/// </summary>
		public Layer Layer => _layer;

		/// <summary>
		/// Количество записей
		/// </summary>
		public int? ItemsCount => _items?.Rows.Count;

		/// <summary>
		/// Заголовок
		/// </summary>
		public string WindowTitle => _layer.Title ?? "";

		/// <summary>
		/// Header of this child table's tab in the object editor.
		/// </summary>
		public string TabHeader => WindowTitle;

		/// <summary>
		/// Фильтры
		/// </summary>
		public ObservableCollection<ItemFilterBaseM> Filters => _filters;

		/// <summary>
		/// Выбранные объекты в таблице
		/// </summary>
		public ObservableCollection<object> SelectedItems
		{
			get => _selectedItems;
			set => OnPropertyChanged(ref _selectedItems, value);
		}

		/// <summary>
		/// ID выбранного объекта или null
		/// </summary>
		public int? SelectedObjectId
		{
			get
			{
				// Returns an id only when exactly one row is selected; for none or several rows it
				// is null.
				if (SelectedItems?.Count != 1) return null;
				return SelectedItems.GetSelectedObjId();
			}
		}

		/// <summary>
		/// Признак изменения фильтров
		/// </summary>
		public bool HasChange
		{
			get => _hasChange;
			// RaiseAndSetIfChanged raises a notification on every flip, because a flipped bool
			// always differs from the old value.
			set => this.RaiseAndSetIfChanged(ref _hasChange, value);
		}

		#endregion Binding Properties

		#region Commands

		#region MovePageCmd

		private ICommand? _movePageCmd;

		public ICommand MovePageCmd
		{
			get
			{
				// Created on first access and reused afterwards. The parameter is "forward" or
				// "back".
				return _movePageCmd ??= ReactiveCommand.CreateFromTask<string?>(MovePage);
			}
		}

		private bool CanMovePage(string? obj)
		{
			// No page can be moved to before the first load has built the table.
			if (_items == null) return false;

			if (obj == "forward")
			{
				// A full page of 50 rows is taken to mean there may be more rows, so at exactly
				// 100 objects page 3 can still be reached and comes back empty.
				if (_items.Rows.Count == LIMIT_IN_PAGE) return true;
				else return false;
			}
			else if (obj == "back")
			{
				// Page 1 is the lowest page.
				if (PageNumber == 1) return false;
				return true;
			}

			return false;
		}

		private async Task MovePage(string? obj)
		{
			// The check runs again here because the command was created without a can-execute
			// observable.
			if (!CanMovePage(obj)) return;

			if (obj == "forward") PageNumber++;
			else if (obj == "back") PageNumber--;

			await LoadItems();
		}

		#endregion MovePageCmd

		#region AddFilterCmd

		private ReactiveCommand<Unit, Unit>? _addFilterCmd;

		public ReactiveCommand<Unit, Unit> AddFilterCmd
		{
			get
			{
				return _addFilterCmd ??= ReactiveCommand.Create(AddFilter);
			}
		}

		private void AddFilter()
		{
			// The callback flips HasChange on every edit of this filter row. The child reference
			// field's Id goes with it.
			_filters.Add(new ItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, ()
				=> HasChange = !HasChange, _filterField?.Id));
		}
		#endregion AddFilterCmd

		#region RemoverFilterItemCmd

		private ReactiveCommand<ItemFilterBaseM, Unit>? _removerFilterItemCmd;

		public ReactiveCommand<ItemFilterBaseM, Unit> RemoverFilterItemCmd
		{
			get
			{
				return _removerFilterItemCmd ??= ReactiveCommand.Create<ItemFilterBaseM>(RemoverFilterItem);
			}
		}

		private void RemoverFilterItem(ItemFilterBaseM obj)
		{
			_filters.Remove(obj);
			// At least one filter row always stays in place, so that SetTitleFilter and the
			// single-row rule in CanApplyFilter have a row to work on.
			if (_filters.Count == 0) AddFilter();
			// Removing a row does not reload anything; it only enables the apply command to be
			// checked again.
			HasChange = !HasChange;
		}
		#endregion RemoverFilterItemCmd

		#region ClearFilterCmd

		private ReactiveCommand<Unit, Unit>? _clearFilterCmd;

		public ReactiveCommand<Unit, Unit> ClearFilterCmd
		{
			get
			{
				return _clearFilterCmd ??= ReactiveCommand.Create(ClearFilter);
			}
		}

		private bool CanClearFilter()
		{
			return _filters.Any();
		}

		private void ClearFilter()
		{
			// Clearing always ends with one fresh row whose field is set to the layer's first
			// title field.
			if (!CanClearFilter()) return;

			_filters.Clear();
			AddFilter();
			SetTitleFilter();
		}

		#endregion ClearFilterCmd

		#region ApplyFilterCmd

		private ReactiveCommand<Unit, Unit>? _applyFilterCmd;

		public ReactiveCommand<Unit, Unit> ApplyFilterCmd
		{
			get
			{
				// The can-execute is checked again whenever HasChange flips or the number of
				// filter rows changes.
				return _applyFilterCmd ??= ReactiveCommand.CreateFromTask(ApplyFilter,
					this.WhenAny(w => w.HasChange, w => w._filters.Count, (_, _) => CanApplyFilter()));
			}
		}

		private bool CanApplyFilter()
		{
			// One filter row can always be applied, even if it is incomplete, because BuildFilter
			// skips invalid rows. With two or more rows, every row must be valid.
			if (_filters.Count == 1) return true;
			return !_filters.Any(w => !w.IsValid());
		}

		private async Task ApplyFilter()
		{
			if (!CanApplyFilter()) return;
			// The filter changes the result set, so the view goes back to page 1 before reloading.
			PageNumber = 1;
			await LoadItems();
		}

		#endregion ApplyFilterCmd

		#region OpenCmd

		private ReactiveCommand<Unit, Unit>? _openCmd;

		public ReactiveCommand<Unit, Unit> OpenCmd
		{
			get
			{
				// Enabled only while exactly one row is selected, so SelectedObjectId is not null.
				return _openCmd ??= ReactiveCommand.CreateFromTask(OpenSelectRow,
						   this.WhenAny(w => w.SelectedItems.Count, _ => CanOpenSelectRow()));
			}
		}

		private bool CanOpenSelectRow()
		{
			return SelectedItems.Count == 1;
		}

		private async Task OpenSelectRow()
		{
			if (!CanOpenSelectRow()) return;

			// The current owner window is fetched before the try block so that the error dialog
			// can be shown over it too.
			var window = _viewsService.GetCurrentOwner(true);
			try
			{
				var view = new LayerItemEditV();
				var map = new LayerMapEditWrapper(_serviceProvider);
				var data = new LayerItemEditVM(
					serviceProvider: _serviceProvider,
					progressBarService: _serviceProvider
						.GetRequiredService<IProgressBarServiceFabric>().CreateProgressBarService(),
					mapEditWrapper: map,
					layer: _layer,
					idObject: SelectedObjectId,
					initMapExtent: _initMapExtent);

				// The editor's data loads before it becomes the DataContext, so bindings start
				// with loaded values.
				await data.Load(view);
				view.DataContext = data;

				// Files load only after the window is open, because they need both the owner
				// window and the view.
				view.Opened += async (o, e) =>
				{
					await data.FilesLoad(window, view);
				};

				// On close, the map wrapper, the view and the editor are disposed, and the table
				// reloads only if the editor reports a change.
				view.Closed += async (o, e) =>
				{
					map.Dispose();
					view.Dispose();
					data.Dispose();
					if (!data.HasChange) return;
					await LoadItems();
				};
				view.Show(window);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Error in OpenSelectRow: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
				await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"),
					EMessageBoxButton.OK, EMessageBoxImage.Error, window);
			}
		}

		#endregion OpenCmd

		#region CreateCmd

		private ReactiveCommand<Unit, Unit>? _createCmd;

		public ReactiveCommand<Unit, Unit> CreateCmd
		{
			get
			{
				// Enabled only while the layer grants write access.
				return _createCmd ??= ReactiveCommand.CreateFromTask(Create,
						this.WhenAny(w => w._layer, w => w._layer.Access.Write, (_, _) => CanCreate()));
			}
		}

		private bool CanCreate()
		{
			return _layer.Access.Write;
		}

		private async Task Create()
		{
			var window = _viewsService.GetCurrentOwner(true);
			try
			{
				var view = new LayerItemEditV();
				var map = new LayerMapEditWrapper(_serviceProvider);
				// A null idObject opens the editor for a new object, and the child filter lets it
				// link the new object to the parent. The first map extent comes from the current
				// user, not from _initMapExtent.
				var data = new LayerItemEditVM(
					serviceProvider: _serviceProvider,
					progressBarService: _serviceProvider
						.GetRequiredService<IProgressBarServiceFabric>()
						.CreateProgressBarService(),
					mapEditWrapper: map,
					layer: _layer,
					idObject: null,
					initMapExtent: _currentUserProvider.GetCurrentUser().MapExtent,
					childFilter: _childFilter);

				await data.Load(view);
				view.DataContext = data;

				view.Opened += async (o, e) =>
				{
					await data.FilesLoad(window, view);
				};

				view.Closed += async (o, e) =>
				{
					map.Dispose();
					view.Dispose();
					data.Dispose();
					if (!data.HasChange) return;
					await LoadItems();
				};
				view.Show(window);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Error in OpenSelectRow: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
				await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"),
					EMessageBoxButton.OK, EMessageBoxImage.Error, window);
			}
		}

		#endregion CreateCmd

		#region AddCombinedConditionCmd

		private ReactiveCommand<Unit, Unit>? _addCombinedConditionCmd;

		public ReactiveCommand<Unit, Unit> AddCombinedConditionCmd
		{
			get
			{
				return _addCombinedConditionCmd ??= ReactiveCommand.Create(AddCombinedCondition);
			}
		}

		private void AddCombinedCondition()
		{
			// A group filter starts with one combined condition already added.
			var combinedFilter = new GroupItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService,
				_layersService, () => HasChange = !HasChange, null);
			combinedFilter.AddCombinedCondition();
			_filters.Add(combinedFilter);
		}
		#endregion AddCombinedConditionCmd

		#region RemoveChildFilterItemCmd

		private ReactiveCommand<object, Unit>? _removeChildFilterItemCmd;

		public ReactiveCommand<object, Unit> RemoveChildFilterItemCmd
		{
			get
			{
				return _removeChildFilterItemCmd ??= ReactiveCommand.Create<object>(RemoveChildFilterItem);
			}
		}

		private void RemoveChildFilterItem(object @object)
		{
			// Expects a list with the grouped filter item at index 0 and its owning group at index
			// 1. Any other argument is ignored.
			if (@object is IList items)
			{
				(items[1] as GroupItemFilterM)!.RemoveFilterItem(items[0] as GrouppedItemFilterM);
			}
		}
		#endregion RemoveChildFilterItemCmd

		#region AddCombinedFilterCmd

		private ReactiveCommand<GroupItemFilterM, Unit>? _addCombinedFilterCmd;

		public ReactiveCommand<GroupItemFilterM, Unit> AddCombinedFilterCmd
		{
			get
			{
				return _addCombinedFilterCmd ??= ReactiveCommand.Create<GroupItemFilterM>(AddCombinedFilter);
			}
		}

		private void AddCombinedFilter(GroupItemFilterM groupItem)
		{
			groupItem.AddCombinedCondition();
		}

		#endregion AddCombinedFilterCmd

		#region DeleteRowCmd

		private ReactiveCommand<Unit, Unit>? _deleteRowCmd;

		public ReactiveCommand<Unit, Unit> DeleteRowCmd
		{
			get
			{
				// Enabled when the layer grants write access and at least one row is selected.
				return _deleteRowCmd ??= ReactiveCommand.CreateFromTask(DeleteRow,
						this.WhenAny(w => w._layer, w => w.SelectedItems.Count, (_, _) => CanDeleteRow()));
			}
		}
		/// <summary>
		/// Проверка возможности удаления записи из текущего слоя
		/// </summary>
		/// <returns></returns>
		private bool CanDeleteRow()
		{
			return _layer.Access.Write && SelectedItems.Any();
		}

		private async Task DeleteRow()
		{
			if (!CanDeleteRow()) return;
			var window = _viewsService.GetCurrentOwner(true);
			// One row is deleted directly after a yes/no question. Several rows go through
			// RemoveSelectRows, which shows progress and collects errors.
			if (SelectedItems.Count == 1)
			{
				if (await _dialogWindowsService.Show(_ls["LayerDataDeleteRow"],
						_ls["TitleDelete"], EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) ==
					EMessageBoxResult.Yes)
				{
					_logger.LogDebug($"Delete layer objcet {_layer.Id}");
					try
					{
						await _layersService.DeleteObject(_layer.Id, SelectedItems.GetSelectedObjId());
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, $"Error in DeleteRow. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
						await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"),
							EMessageBoxButton.OK, EMessageBoxImage.Error, window);
					}

					// Reloads after a yes answer even if the delete failed, so the table shows the
					// server's current state.
					await LoadItems();
				}
			}
			else
			{
				await RemoveSelectRows(window);
			}
		}

		private async Task RemoveSelectRows(Window window)
		{
			// Only an explicit No stops here. Any other dialog result goes on to delete.
			if (await _dialogWindowsService.Show(_ls["RemovingLayerObjectsDialog"], _ls["RemovingLayerObjects"],
					EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.No) return;

			// The token source goes to the progress task, and the loop checks it before each
			// delete.
			var cancellationTokenSource = new CancellationTokenSource();
			var deleteTask =
				new UserTask(_progressBarService, _ls["RemovingLayerObjects"], cancellationTokenSource);

			try
			{
				_progressBarService.AddUserTask(deleteTask);

				// The id query is lazy: Count() and the foreach each run it over the current
				// selection.
				var ids = SelectedItems.Select(w => (w as DataRowView).GetObjId());
				var errorList = new StringBuilder();
				var deleted = 0;
				var count = ids.Count();
				foreach (var id in ids)
				{
					try
					{
						// A cancel stops the loop before the next request; a request already sent
						// is not cancelled.
						if (cancellationTokenSource.IsCancellationRequested) break;
						_logger.LogDebug($"Remove layer object: {id}");
						// The counter goes up before each request, so the caption shows the object
						// in progress. With 4 selected, the third object shows "3 of 4" and
						// progress 0.75.
						deleted++;
						deleteTask.Caption = _ls.Localize("DeletingLayerObjects", deleted, count);
						deleteTask.Progress = deleted / (double)count;
						await _layersService.DeleteObject(_layer.Id, id);
					}
					catch (ActiveMapLayersRestAPI.Helpers.WebException ex) when (ex.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout)
					{
						// A 502 or 504 from the gateway stops the loop after one message, because
						// further requests would probably fail the same way.
						await _dialogWindowsService.Show(ex.Message, _ls["RemovingLayerObjects"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
						break;
					}
					catch (Exception ex)
					{
						// Any other error is recorded for this id, and the loop goes on with the
						// next one.
						errorList.AppendLine($"ID #{id}:{Environment.NewLine}\t{ex.Message}");
					}
				}

				// The summary reuses the same counter. With errors, the full list is shown in an
				// error dialog.
				var str = _ls.Localize("RemovedObjectsLayer", deleted, count);
				if (errorList.Length > 0)
				{
					str += "\n" + _ls.Loc("ImportExcelErrorText2");
					await _dialogWindowsService.ShowErrors(window, errorList.ToString(), _ls["RemovingLayerObjects"], str);
				}
				else
				{
					await _dialogWindowsService.Show(str, _ls["RemovingLayerObjects"],
						EMessageBoxButton.OK, EMessageBoxImage.Information, window);
				}

				await LoadItems();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in RemoveSelectRows");
				await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message,
					_ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
			}
			finally
			{
				// The progress task is removed on every path, including when an exception escapes
				// the loop.
				_progressBarService.RemoveUserTask(deleteTask);
			}
		}

		#endregion DeleteRowCmd

		#endregion Commands

		#region Public methods

		/// <summary>
		/// Устанавливаем первоначальный extent карты
		/// </summary>
		public void SetInitMapExtent(double[] initMapExtent)
		{
			// Only stores the extent. OpenSelectRow hands it to editors opened later, and
			// LoadLayerObjectOnMap uses it.
			_initMapExtent = initMapExtent;
		}

		/// <summary>
		/// The object model a map control of this table edits (set by its owner).
		/// </summary>
		public LayerObjectM LayerObjectM { get; set; }

		/// <summary>
		/// The map control created for this table.
		/// </summary>
		public void MapControlCreated(IxleZo.ExternalLayerObjectsMap.MapControlForEdit mapControl)
		{
			// Stored for LoadLayerObjectOnMap, which sets the extent on this control.
			_mapControlForEdit = mapControl;
		}

		/// <summary>
		/// Shows the parent object's map extent on the table's map.
		/// </summary>
		public void LoadLayerObjectOnMap(Mapsui.Map map)
		{
			// Does nothing until both an extent and a control with a MapControl are present.
			if (_initMapExtent != null && _mapControlForEdit?.MapControl != null)
				MapHelper.SetMapExtent(_mapControlForEdit.MapControl, _initMapExtent);
		}

		/// <summary>
		/// A geometry edited on the table's map marks the table as changed.
		/// </summary>
		public void OnMapControlItemUpdate(object sender, Mapsui.Nts.GeometryFeature geometry)
		{
			// Marks the table as changed in the same way as a filter edit.
			HasChange = !HasChange;
		}

		private IxleZo.ExternalLayerObjectsMap.MapControlForEdit _mapControlForEdit;

		/// <summary>
		/// Создать и загрузить данные в таблицу
		/// </summary>
		public void Load()
		{
			_logger.LogDebug($"Load");
			try
			{
				// The table comes first, because FillSortOptions builds its options from the
				// table's columns.
				CreateTable();
				// Selecting the default option here starts the first LoadItems. Its request is
				// built before AddFilter runs, so it carries only the child condition.
				FillSortOptions();
				// A filter row must exist before SetTitleFilter can set its field.
				AddFilter();
				SetTitleFilter();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Error in {nameof(Load)}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
			}
		}

		/// <summary>
		/// Загружаем количество записей в слое
		/// </summary>
		/// <returns></returns>
		private async Task LoadLayerObjectsCount()
		{
			// The count request uses the same filter as the rows, so Pages matches the filtered
			// result.
			ObjectsCount = await _layersService.GetLayerObjectsCount(_layer.Id, GetRequestParams());

			//Отправляем уведомление об изменении свойства
			this.RaisePropertyChanged(nameof(ObjectsCount));
			this.RaisePropertyChanged(nameof(Pages));
		}

		#endregion Public method

		#region Private methods

		/// <summary>
		/// Создаёт фильтр из всех фильтров
		/// </summary>
		/// <returns></returns>
		private string BuildFilter()
		{
			// Stays null when there is no child condition and no valid filter.
			string? result = null;

			if (_realValueFilterField != null)
			{
				// Compares the parent value with the "_RealValue_" column of the reference field.
				// Single quotes are doubled, so O'Neil becomes O''Neil.
				result += $"(\"_RealValue_{_realValueFilterField.NameDb}\"='{Convert.ToString(_childFilter.RefValue)?.Replace("'", "''")}')";
			}

			foreach (var filter in _filters)
			{
				// Incomplete rows are left out of the request instead of blocking it.
				if (!filter.IsValid()) continue;
				// Each valid row adds its joining operator and then its bracketed condition.
				result += $"{filter.Condition?.FilterCondition} ({filter.GetCqlFilter()})";
			}

			if (result != null)
			{
				result = result.Trim();
				// Cutting at the first '(' drops the operator in front of the first condition:
				// "AND (a) OR (b)" becomes "(a) OR (b)". When the child condition comes first, the
				// index is 0 and nothing is removed.
				var ind = result.IndexOf('(');
				result = result.Substring(ind, result.Length - ind);
			}

			return HttpUtility.UrlEncode(result);
		}

		/// <summary>
		/// Создаёт объект с необходимыми параметрами для запроса на получения объектов слоя
		/// </summary>
		/// <returns></returns>
		private LayerItemsRequestParams GetRequestParams()
		{
			// OrderBy is left out when sorting by the primary key. ASC is true only when
			// SortDirection is 0.
			return new LayerItemsRequestParams
			{
				Limit = LIMIT_IN_PAGE,
				PageNumber = PageNumber,
				CqlFilter = BuildFilter(),
				OrderBy = SelectedSortOptions?.PropertyPath == _layer.PkField ? null : SelectedSortOptions?.PropertyPath,
				ASC = SortDirection == 0
			};
		}
		/// <summary>
		/// Конвертируем значение в строку
		/// </summary>
		/// <param name="value"></param>
		/// <param name="fieldType"></param>
		/// <returns></returns>
		private async Task<object?> ConvertValue(object? value, LayerFieldType fieldType)
		{
			// Blank or whitespace-only text becomes null, which leaves the cell empty.
			if (string.IsNullOrWhiteSpace(value.ToString())) return null;

			object? result;
			switch (fieldType)
			{
				case LayerFieldType.String:
				case LayerFieldType.Int:
				case LayerFieldType.Double:
					return value;
				case LayerFieldType.Number:
					{
						// A point is replaced with the current culture's decimal separator: "3.5"
						// becomes "3,5" in a comma culture and parses as 3.5. Text that does not
						// parse is kept unchanged.
						if (double.TryParse(value.ToString().Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out var dbl))
						{
							return dbl;
						}
						else if (!string.IsNullOrWhiteSpace(value.ToString()))
						{
							return value;
						}
						else return null;
					}
				case LayerFieldType.DateTime:
				case LayerFieldType.Date:
					try
					{
						// Date values are read as milliseconds, turned into local time by a
						// helper, and formatted as "dd.MM.yyyy", or as "dd.MM.yyyy HH:mm" for
						// DateTime. Anything unreadable becomes null.
						var date = Convert.ToInt64(value).ToLocalTimeFromMS();
						result = date.ToString(fieldType == LayerFieldType.Date ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm");
					}
					catch
					{
						result = null;
					}
					break;
				case LayerFieldType.Boolean:
					try
					{
						// A value that Convert.ToBoolean cannot read becomes false, not empty.
						result = Convert.ToBoolean(value);
					}
					catch
					{
						result = false;
					}
					break;
				case LayerFieldType.Attachment:
				case LayerFieldType.User:
				case LayerFieldType.Organization:
				case LayerFieldType.Plast:
				case LayerFieldType.Partner:
				case LayerFieldType.WellPlatform:
				case LayerFieldType.FieldTripSubject:
					try
					{
						// A single reference is stored as a JSON object, and only its display name
						// is shown. Bad JSON gives null.
						result = JsonConvert.DeserializeObject<LayerDictionaryValue>(value.ToString()!).RefValueName;
					}
					catch
					{
						result = null;
					}
					break;
				case LayerFieldType.AttachmentMulti:
				case LayerFieldType.UserMulti:
				case LayerFieldType.OrganizationMulti:
				case LayerFieldType.Unit:
				case LayerFieldType.PartnerMulti:
				case LayerFieldType.FieldTripSubjectMulti:
					try
					{
						// Several references are stored as a JSON array, and their names are
						// joined, so values named A and B show as "A, B".
						var temp = JsonConvert.DeserializeObject<IEnumerable<LayerDictionaryValue>>(value.ToString()!);
						result = string.Join(", ", temp.Select(w => w.RefValueName));
					}
					catch
					{
						result = null;
					}
					break;
				default:
					result = value;
					break;
			}
			return result;
		}

		private async Task FillItems(LayerObjects items)
		{
			// Each fill builds a new DataTable, so the Items notification below hands the bound
			// grid a new object.
			CreateTable();
			_items.Rows.Clear();

			foreach (var item in items.Features)
			{
				var row = _items.NewRow();

				// Columns keep the order CreateTable gave them, so index i matches both the row
				// and the column.
				for (var i = 0; i < row.ItemArray.Length; i++)
				{
					DataColumn column = _items.Columns[i];
					if (_items.PrimaryKey.Contains(column))
					{
						row[i] =
							await ConvertValue(item[_layer.PkField].ToString(), LayerFieldType.Int);
					}
					else if (item.TryGetValue(column.ColumnName, out var value) && value != null)
					{
						// A feature without this column, or with a null value, leaves the cell at
						// its default DBNull.
						row[i] = await ConvertValue(value.ToString(), _fieldTypes[column.ColumnName]);
					}
				}

				_items.Rows.Add(row);
			}

			// The notification comes after every row is added, so the grid sees a complete table.
			this.RaisePropertyChanged(nameof(Items));
		}

		/// <summary>
		/// Загружаем объекты слоя
		/// </summary>
		/// <returns></returns>
		private async Task LoadItems()
		{
			_logger.LogDebug($"Load layer object items");
			var loadTask = new UserTask(_progressBarService, _ls["LoadingServiceObject"]);
			// The progress task is removed on both the success and the failure path.
			_progressBarService.AddUserTask(loadTask);

			try
			{
				// The parameters are built when the call starts, so they reflect the page, sort
				// and filters at that moment.
				var req = GetRequestParams();
				var items = await _layersService.GetLayerObjects(_layer.Id, req);
				await FillItems(items);

				this.RaisePropertyChanged(nameof(ItemsCount));

				// The total count is fetched after the rows, so Pages is updated only after a
				// successful page load.
				await LoadLayerObjectsCount();
				_progressBarService.RemoveUserTask(loadTask);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in LoadItems");
				// A failed load is only logged. Items keeps the previous table.
				_progressBarService.RemoveUserTask(loadTask);
			}
		}

		/// <summary>
		/// Создать колонки для Таблицы
		/// </summary>
		private void CreateTable()
		{
			// Both the table and the type map are replaced, so calling this again never finds
			// duplicate keys from an earlier call.
			_items = new DataTable();

			_fieldTypes = new Dictionary<string, LayerFieldType>();

			// The primary key column is added first, and FillSortOptions relies on that order.
			var pkField = _layer.Fields.FirstOrDefault(w => w.NameDb == Layer.PkField);

			if (pkField != null)
			{
				_fieldTypes.Add(pkField.NameDb, pkField.FieldType!.Value);

				var column = new DataColumn();
				column.ColumnName = pkField.NameDb;
				column.Caption = pkField.Title;
				column.DataType = ConvertFieldTypeToType(pkField.FieldType.Value);
				_items.Columns.Add(column);
			}

			// Besides the key, only fields marked View become columns, in the layer's field order.
			foreach (var field in _layer.Fields.Where(w => w.View && w.NameDb != Layer.PkField))
			{
				// Two visible fields with the same NameDb would make Add throw.
				_fieldTypes.Add(field.NameDb, field.FieldType!.Value);

				var column = new DataColumn();
				column.ColumnName = field.NameDb;
				column.Caption = field.Title;
				column.DataType = ConvertFieldTypeToType(field.FieldType!.Value);
				_items.Columns.Add(column);
			}
		}

		/// <summary>
		/// Создаём сортировки
		/// </summary>
		private void FillSortOptions()
		{
			SortOptions.Clear();
			// The key option is shown as "Id" and checked, so it is the default sort.
			var pkColumn = new SortOption("Id", _layer.PkField, true);
			SortOptions.Add(pkColumn);
			// Skips the first column because the "Id" option above already covers the key.
			foreach (var column in _items.Columns.OfType<DataColumn>().Skip(1))
			{
				var sortOption = new SortOption(column.Caption, column.ColumnName, false);
				SortOptions.Add(sortOption);
			}

			// Setting this property also starts LoadItems.
			SelectedSortOptions = SortOptions.FirstOrDefault(w => w.IsChecked);
		}

		/// <summary>
		/// Устанавливает начальный фильтр, берёт для него первый отображаемый атрибут.
		/// </summary>
		private void SetTitleFilter()
		{
			// Takes the first field in the layer's field order whose NameDb is listed among the
			// title fields.
			var fieldFileProxy = _layer.Fields.FirstOrDefault(w => _layer.TitleFields?.Fields?.Contains(w.NameDb) == true);

			// The first ItemFilterM row gets that field. Callers add a row first, so the lookup
			// finds one.
			if (fieldFileProxy != null)
			{
				(_filters.FirstOrDefault(w => w is ItemFilterM) as ItemFilterM)!.SelectedField = fieldFileProxy;
			}
		}

		/// <summary>
		/// Конвертирует тип поля в тип колонки таблицы
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private Type ConvertFieldTypeToType(LayerFieldType type)
		{
			// Boolean fields get bool columns. Every other type is shown as text, which matches
			// the strings that ConvertValue produces for them.
			if (type == LayerFieldType.Boolean) return typeof(bool);

			return typeof(string);
		}

		#endregion Private methods
	}
}
