/*
 * The models of a task's server files (FileMFabric picks the class from the entry's FileType):
 * FileM holds what every file shows (name, server name, group, sticker, size, date, local cache path
 * and its file info, preview); PhotoFileM adds the photo's EXIF position, its distance class from the
 * task point and the beacons the photo was taken near; VideoFileM and DefaultFileM show the icon of
 * their type. Photos whose Description names a parent photo ({"parentPhotoId": n}) are its
 * children; a photo's beacons come from the same JSON ({"beacons": [...]}).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileInfoService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxleZo.Models.TaskModels
{
    public abstract class FileM : ViewModelBase, IFileM
    {
        private readonly FileEntry _fileEntry;
        private readonly FileType _type;
        private string _filePath;
        private Stream _file;
        private Bitmap _fileIcon;
        private Bitmap _previewImage;
        private FileGroupM _group;
        private bool _isUsed;
        private string _parentTemplateName;

        protected FileM(FileEntry fileEntry, ITaskM task, FileType type, IEnumerable<FileGroupM> fileGroups, IFileInfoWrapper fileInfo)
        {
            _fileEntry = fileEntry;
            _type = type;
            Task = task;
            FileInfo = fileInfo;
            _group = fileGroups?.FirstOrDefault(w => w.Id == _fileEntry.Sticker?.Id) ?? fileGroups?.FirstOrDefault();
        }

        public int Id => _fileEntry.Id;
        public int Num => _fileEntry.Num;
        public FileType Type => _type;
        public string Name => _fileEntry.Name;
        public string FileName => _fileEntry.Name;
        public string RemoteFileName => _fileEntry.FileName;
        public string Description => _fileEntry.Description;
        public long? Size => _fileEntry.Size;
        public string Author => _fileEntry.Author;
        public DateTime CreationDateTime => DateTimeOffset.FromUnixTimeSeconds(_fileEntry.CreateDate).LocalDateTime;
        public string StickerName => _fileEntry.Sticker?.Title;
        public ITaskM Task { get; }
        public IFileInfoWrapper FileInfo { get; }
        public string Url { get; set; }
        public int? ParentPhotoId => ReadDescription<int?>("parentPhotoId");
        public bool IsMainPhoto => Task?.NumMainPhoto == Num;

        public FileGroupM Group
        {
            get => _group;
            set => OnPropertyChanged(ref _group, value, () => Group);
        }

        public string ParentTemplateName
        {
            get => _parentTemplateName;
            set => OnPropertyChanged(ref _parentTemplateName, value, () => ParentTemplateName);
        }

        public bool IsUsed
        {
            get => _isUsed;
            set => OnPropertyChanged(ref _isUsed, value, () => IsUsed);
        }

        /// <summary>
        /// The path of the file in the local cache; the file info follows it.
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                OnPropertyChanged(ref _filePath, value, () => FilePath);
                RefreshFileInfo();
            }
        }

        public bool Exists => !string.IsNullOrEmpty(FilePath) && System.IO.File.Exists(FilePath);

        /// <summary>
        /// The opened file: a photo's preview is made from it.
        /// </summary>
        public Stream File
        {
            get => _file;
            set
            {
                _file = value;
                if (value != null && _type == FileType.Photo)
                {
                    try
                    {
                        value.Position = 0;
                        PreviewImage = Bitmap.DecodeToHeight(value, 95, BitmapInterpolationMode.MediumQuality);
                    }
                    catch
                    {
                    }
                }
                OnPropertyChanged(() => File);
            }
        }

        public Bitmap FileIcon
        {
            get => _fileIcon;
            set => OnPropertyChanged(ref _fileIcon, value, () => FileIcon);
        }

        public Bitmap PreviewImage
        {
            get => _previewImage;
            set => OnPropertyChanged(ref _previewImage, value, () => PreviewImage);
        }

        public FileEntry GetModel() => _fileEntry;

        public void RefreshFileInfo()
        {
            if (!string.IsNullOrEmpty(FilePath))
            {
                FileInfo?.CreateFileInfo(FilePath);
            }
            OnPropertyChanged(() => Exists);
        }

        public Task LoadIcon()
        {
            try
            {
                using var asset = AssetLoader.Open(new Uri($"avares://IxleZo/Assets/{Type}.png"));
                FileIcon = new Bitmap(asset);
            }
            catch
            {
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        protected T ReadDescription<T>(string key)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Description) && Description.TrimStart().StartsWith("{"))
                {
                    var token = JObject.Parse(Description)[key];
                    if (token != null)
                    {
                        return token.ToObject<T>();
                    }
                }
            }
            catch (JsonException)
            {
            }
            return default;
        }

        public override string ToString() => Name;
    }

    public class DefaultFileM : FileM
    {
        public DefaultFileM(FileEntry fileEntry, ITaskM task, FileType type, IEnumerable<FileGroupM> fileGroups, IFileInfoWrapper fileInfo)
            : base(fileEntry, task, type, fileGroups, fileInfo)
        {
        }
    }

    public class VideoFileM : FileM
    {
        public VideoFileM(FileEntry fileEntry, ITaskM task, IEnumerable<FileGroupM> fileGroups, IFileInfoWrapper fileInfo)
            : base(fileEntry, task, FileType.Video, fileGroups, fileInfo)
        {
        }
    }

    public class PhotoFileM : FileM, IPhotoFileM
    {
        private readonly ILogger<PhotoFileM> _logger;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private ExifPoint _exifPoint;
        private DateTime? _exifDate;
        private int _distanceType;

        public PhotoFileM(FileEntry fileEntry, ITaskM task, ILogger<PhotoFileM> logger, IEnumerable<FileGroupM> fileGroups,
            IFileInfoWrapper fileInfo, ICerebellumConfigurationProvider configurationProvider)
            : base(fileEntry, task, FileType.Photo, fileGroups, fileInfo)
        {
            _logger = logger;
            _configurationProvider = configurationProvider;
            Beacons = new ObservableCollection<BeaconM>((ReadDescription<List<Beacon>>("beacons") ?? new List<Beacon>()).Select(w => new BeaconM(w)));
        }

        /// <summary>
        /// Where the photo was taken (EXIF GPS), null when it has none.
        /// </summary>
        public ExifPoint ExifPoint
        {
            get => _exifPoint;
            private set => OnPropertyChanged(ref _exifPoint, value, () => ExifPoint);
        }

        /// <summary>
        /// When the photo was taken (EXIF date), null when it has none.
        /// </summary>
        public DateTime? ExifDate
        {
            get => _exifDate;
            private set => OnPropertyChanged(ref _exifDate, value, () => ExifDate);
        }

        /// <summary>
        /// 0: no GPS in the photo; 1: taken within the configured photo distance of the task point
        /// (or the task has no point); 2: taken farther away.
        /// </summary>
        public int DistanceType
        {
            get => _distanceType;
            private set => OnPropertyChanged(ref _distanceType, value, () => DistanceType);
        }

        public ObservableCollection<BeaconM> Beacons { get; }

        /// <summary>
        /// Find when every beacon of the photo was also seen by its parent photo, NotFind when a
        /// parent's beacon is missing here, else NewBeacon; null for a photo without beacons.
        /// </summary>
        public EBeaconStatus? BeaconStatus => Beacons.Count == 0 ? null
            : Beacons.All(w => w.Status == EBeaconStatus.Find) ? EBeaconStatus.Find
            : Beacons.Any(w => w.Status == EBeaconStatus.NotFind) ? EBeaconStatus.NotFind
            : EBeaconStatus.NewBeacon;

        public void CalculateDistance()
        {
            ExifPoint = File is FileStream fs ? ExifHelper.GetCoordinate(fs) : ExifHelper.GetCoordinate(FilePath ?? string.Empty);
            ExifDate = string.IsNullOrEmpty(FilePath) ? null : ExifHelper.GetCreateDate(FilePath);
            if (ExifPoint == null)
            {
                DistanceType = 0;
                return;
            }
            if (Task?.Latitude == null || Task.Longitude == null)
            {
                DistanceType = 1;
                return;
            }
            var maxDistance = _configurationProvider?.GetCerebellumConfigSynchronously()?.DesktopTasks?.PhotoDistance ?? 0;
            var distance = GetDistanceMeters(ExifPoint.Lat, ExifPoint.Lon, Task.Latitude.Value, Task.Longitude.Value);
            _logger?.LogDebug($"Photo {Id}: {distance:0} m from the task point");
            DistanceType = distance <= maxDistance ? 1 : 2;
        }

        public void AddParentBeacon(Beacon beacon)
        {
            Beacons.Add(new BeaconM(beacon, true));
            RefreshBeaconViews();
        }

        public void RefreshBeaconViews()
        {
            OnPropertyChanged(() => Beacons);
            OnPropertyChanged(() => BeaconStatus);
        }

        /// <summary>
        /// Distance on the ground between two WGS84 points (haversine, mean earth radius).
        /// </summary>
        internal static double GetDistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double r = 6371008.8;
            var dLat = (lat2 - lat1) * Math.PI / 180;
            var dLon = (lon2 - lon1) * Math.PI / 180;
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * r * Math.Asin(Math.Sqrt(a));
        }
    }
}
