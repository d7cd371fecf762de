/*
 * Shows one type of file from a shared source collection, in a chosen sort order, and summarises
 * how many photos in each photo group are used as templates by other photos. Refresh does all of
 * this in one pass: it refills the existing Files collection, rebuilds UsageStatictic, and raises
 * a change notification for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CerebellumRestLib.Models.Enums;
using IxleZo.Models.TaskModels;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace IxleZo.TaskEdit.ViewModels;

/// <summary>
/// ViewModel с сортировкой и группировкой для файлов
/// </summary>
internal class FileCollectionVM : ViewModelBase
{
    /// <summary>
    /// Source collection supplied by the caller; Refresh only reads it and copies matching items
    /// into Files.
    /// </summary>
    private readonly ObservableCollection<FileM> _collection;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Only files of this type are copied into Files.
    /// </summary>
    private readonly FileType _filesType;
    private readonly IEnumerable<FileGroupM> _fileGroups;
    private bool _loading;
    private ObservableCollection<FileM> _files;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="collection">Исходная коллекция</param>
    /// <param name="filesType">Тип файла</param>
    /// <param name="fileGroups"></param>
    /// <param name="serviceProvider">поставщик сервисов</param>
    public FileCollectionVM(ObservableCollection<FileM> collection, FileType filesType, IEnumerable<FileGroupM> fileGroups, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // A null collection is rejected at construction, so Refresh can rely on the source being
        // present.
        _collection = collection ?? throw new ArgumentException("collection");
        _filesType = filesType;
        _fileGroups = fileGroups;
        _localizationService = _serviceProvider.GetRequiredService<ILocalizationService>();
        Files = new ObservableCollection<FileM>();
    }

    public ObservableCollection<FileM> Files
    {
        get => _files;
        set => this.RaiseAndSetIfChanged(ref _files, value);
    }

    public bool Loading
    {
        get => _loading;
        set => this.RaiseAndSetIfChanged(ref _loading, value);
    }

    public List<string> UsageStatictic { get; set; }

    /// <summary>
    /// sortPath names one of the four FileM properties handled below; matching files are ordered by
    /// that property and added to the existing Files instance, so bindings stay attached.
    /// </summary>
    public void Refresh(string sortPath)
    {
        Files.Clear();
        IOrderedEnumerable<FileM> orderEnumerable = null;
        switch (sortPath)
        {
            case nameof(FileM.Id):
                orderEnumerable = _collection.Where(w => w.Type == _filesType).OrderBy(w => w.Id);
                break;
            case nameof(FileM.Name):
                orderEnumerable = _collection.Where(w => w.Type == _filesType).OrderBy(w => w.Name);
                break;
            case nameof(FileM.CreationDateTime):
                orderEnumerable = _collection.Where(w => w.Type == _filesType).OrderBy(w => w.CreationDateTime);
                break;
            case nameof(FileM.Group):
                orderEnumerable = _collection.Where(w => w.Type == _filesType).OrderBy(w => w.Group);
                break;
        }

        // обновить список файлов по новой сортировке
        orderEnumerable.ToList().ForEach(w => Files.Add(w));

        #region Подсчёт процента использования фотографий

        // The format has four slots: group name, rounded percentage, used count, and group size,
        // with the localized "out of" word between the last two.
        var UsagePhotoPercent = "{0} {1} % ({2} " + _localizationService.Loc("CounterOutOf") + " {3})";
        var photos = _collection.OfType<PhotoFileM>().ToList();
        UsageStatictic = null;

        // пройтись по списку групп фотографий
        foreach (var group in _fileGroups)
        {
            var usageCounter = 0;
            // The group's photos are taken from every photo in the source collection, not only
            // those of the displayed file type.
            var filteredPhotos = photos.Where(w => w.Group == group).ToList();
            foreach (var img in filteredPhotos)
            {
                // A photo counts as used when any photo names it as its parent template, either by
                // its Name or, when it has one, by its RemoteFileName.
                var templateImg = photos.FirstOrDefault(w => w.ParentTemplateName == img.Name
                                                          || img.RemoteFileName != null && w.ParentTemplateName == img.RemoteFileName);

                if (templateImg != null)
                {
                    usageCounter++;
                }
            }

            // Groups with no used photos add no line.
            if (usageCounter == 0)
            {
                continue;
            }

            // Created on the first group with usage, so it stays null when no group has any. Lines
            // from an earlier Refresh are dropped before the groups are counted.
            UsageStatictic ??= new List<string>();
            // For example, 3 used photos out of 12 give 3 / (12 / 100) = 25, shown as 25 %.
            var percent = usageCounter / (filteredPhotos.Count / 100d);
            var usageStatictic = string.Format(UsagePhotoPercent, group.Name, Math.Round(percent), usageCounter,
                                               filteredPhotos.Count);

            // A line identical to one already added, such as from two groups with the same name
            // and counts, is added only once.
            if (!UsageStatictic.Contains(usageStatictic))
            {
                UsageStatictic.Add(usageStatictic);
            }
        }

        // UsageStatictic is a plain auto-property, so the view is notified by hand once the
        // statistics are rebuilt.
        this.RaisePropertyChanged(nameof(UsageStatictic));
        #endregion
    }
}
