/*
 * Describes the view model behind the attached files of one layer object. It offers the Files
 * collection and IsEdit flag for display, commands to add files or pages, delete, download, open
 * and paste, and getters that report pending changes. Changes are split three ways, into files,
 * photos and pages. Additions come back as FeatureFile or FeaturePage objects and removals as
 * string lists, so a save routine can collect each kind separately.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Domain.Layers.Models;
using ReactiveUI;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;

namespace IxleZo.LayersDataEdit.Abstract;

/// <summary>
/// DownloadFilesСmd takes a plain IList of items, while OpenFileCmd takes a single LayerItemFileM.
/// </summary>
internal interface IFileLayerItemVM
{
    /// <inheritdoc cref="LayerItemFilesVM.Files"/>
    ObservableCollection<LayerItemFileM> Files { get; }

    /// <inheritdoc cref="LayerItemFilesVM.IsEdit"/>
    bool IsEdit { get; }

    /// <inheritdoc cref="LayerItemFilesVM.GetNewFiles"/>
    List<FeatureFile> GetNewFiles();

    /// <inheritdoc cref="LayerItemFilesVM.GetNewPhotos"/>
    List<FeatureFile> GetNewPhotos();

    /// <inheritdoc cref="LayerItemFilesVM.GetNewPages"/>
    List<FeaturePage> GetNewPages();

    /// <inheritdoc cref="LayerItemFilesVM.GetRemoveFiles"/>
    List<string> GetRemoveFiles();

    /// <inheritdoc cref="LayerItemFilesVM.GetRemovePhotos"/>
    List<string> GetRemovePhotos();

    /// <inheritdoc cref="LayerItemFilesVM.GetRemovePages"/>
    List<string> GetRemovePages();

    /// <inheritdoc cref="LayerItemFilesVM.AddFilesCmd"/>
    ReactiveCommand<Unit, Unit> AddFilesCmd { get; }

    /// <inheritdoc cref="LayerItemFilesVM.AddPageCmd"/>
    ReactiveCommand<Unit, Unit> AddPageCmd { get; }

    /// <inheritdoc cref="LayerItemFilesVM.DeleteFilesCmd"/>
    ICommand DeleteFilesCmd { get; }

    /// <inheritdoc cref="LayerItemFilesVM.DownloadFilesСmd"/>
    ReactiveCommand<IList, Unit> DownloadFilesСmd { get; }

    /// <inheritdoc cref="LayerItemFilesVM.OpenFileCmd"/>
    ReactiveCommand<LayerItemFileM, Unit> OpenFileCmd { get; }

    /// <inheritdoc cref="LayerItemFilesVM.FilePasteCmd"/>
    ICommand FilePasteCmd { get; }
}
