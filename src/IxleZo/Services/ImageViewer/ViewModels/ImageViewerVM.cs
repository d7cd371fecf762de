/*
 * Backs an image viewer window over a fixed list of photos, one of which is current. Setting the
 * current photo, whether directly, through SelectedImage, a child selection or the left/right
 * switch command, recomputes its parent photo, its child photos and the grid lengths that show or
 * collapse the parent and child panes. The parent lookup matches the current photo's
 * ParentTemplateName against other photos' RemoteFileName or Name, and copies parent beacons onto
 * the current photo. Commands rotate in 90-degree steps, count zoom steps in two counters, open
 * the file through the process service, and start creating a child task with the photo as an
 * attachment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels;
using IxleZo.Services.DialogOpenService;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Models.Files;
using Avalonia.Media;

namespace IxleZo.Services.ImageViewer.ViewModels
{
    internal class ImageViewerVM : ViewModelBase
    {
        private readonly IProcessService _osProcessService;
        private readonly ILogger<ImageViewerVM> _logger;
        private readonly LocationPoint _locationPoint;
        private readonly IDialogOpenService _dialogOpenService;
        /// <summary>
        /// Snapshot of the constructor's photos; SwitchImage's index navigation and the parent and
        /// child lookups all read this list, not ImagesView.
        /// </summary>
        private readonly List<PhotoFileM> _images;
        private List<PhotoFileM> _childPhotos;
        private PhotoFileM _currentFile;
        private PhotoFileM _selectedImage;
        private PhotoFileM _parentFile;
        private PhotoFileM _selectedChildphotos;
        /// <summary>
        /// Accumulates without wrapping, so four right rotations give 360, not 0.
        /// </summary>
        private int _rotateAngle;
        /// <summary>
        /// The zoom counters run in opposite directions: IncrementZoom only grows from 0 and
        /// DecrementZoom only goes below 0, and ImageZoom resets the other one when the direction
        /// changes.
        /// </summary>
        private int _decrementZoom;
        private int _incrementZoom;
        private ReactiveCommand<string, Unit> _switchImageCmd;
        private ReactiveCommand<string, Unit> _rotateImageCmd;
        private ReactiveCommand<Unit, Unit> _openDefaultAppCmd;
        private ICommand _returnOldCurrentImageCmd;
        private ReactiveCommand<PhotoFileM, Unit> _createChildTaskCmd;
        private ReactiveCommand<string, Unit> _imageZoomCmd;
        /// <summary>
        /// Child and parent panes start at weight 1* and the current pane at 3*; a pane is hidden
        /// by setting its length to an absolute 0.
        /// </summary>
        private GridLength _childGridLenght = new GridLength(1, GridUnitType.Star);
        private GridLength _parentGridLenght = new GridLength(1, GridUnitType.Star);
        private GridLength _currentGridLenght = new GridLength(3, GridUnitType.Star);

        /// <summary>
        /// Set false by ReturnOldCurrentImage and back to true by CheckChildPhotos, which that same
        /// call reaches through the CurrentFile setter; setting it raises no change notification.
        /// </summary>
        public bool Selectable { get; private set; } = true;

        public ImageViewerVM(PhotoFileM openingImage, IEnumerable<PhotoFileM> images, List<string> usageStat, IProcessService processService, ILogger<ImageViewerVM> logger, IDialogOpenService dialogOpenService, LocationPoint locationPoint = null)
        {
            _images = images.ToList();
            // Assigned only after _images is filled, because the setter searches Photos for the
            // parent and children; openingImage must be non-null, since the setter reads its
            // ParentTemplateName.
            CurrentFile = openingImage;
            UsageStatictic = usageStat;
            _osProcessService = processService;
            _logger = logger;
            _locationPoint = locationPoint;
            _dialogOpenService = dialogOpenService;
            ImagesView = new ObservableCollection<PhotoFileM>(images);
            // The auto-property does not notify on its own, so the view is told explicitly that it
            // was set.
            this.RaisePropertyChanged(nameof(UsageStatictic));
        }

        public ObservableCollection<PhotoFileM> ImagesView { get; private set; }

        public PhotoFileM CurrentFile
        {
            get => _currentFile;
            set
            {
                this.OnPropertyChanged(ref _currentFile, value, () => CurrentFile);
                // A photo with a ParentTemplateName gets both its parent and its children
                // resolved; otherwise the parent pane is collapsed and only children are looked
                // up.
                if (!string.IsNullOrWhiteSpace(_currentFile.ParentTemplateName))
                {
                    ParentFileIsNotNull();
                }
                else
                {
                    ParentFile = null;
                    ParentGridLenght = new GridLength(0);
                    CheckChildPhotos();
                }
                // Every change of photo restores the current pane's 3* weight.
                CurrentGridLenght = new GridLength(3, GridUnitType.Star);
            }
        }

        public PhotoFileM ParentFile
        {
            get => _parentFile;
            set => this.OnPropertyChanged(ref _parentFile, value, () => ParentFile);
        }

        public PhotoFileM SelectedImage
        {
            get => _selectedImage;
            set
            {
                this.OnPropertyChanged(ref _selectedImage, value, () => SelectedImage);
                // Each new selection starts unrotated, then becomes the current file, which
                // repeats the parent and child lookup.
                RotateAngle = 0;
                CurrentFile = _selectedImage;
            }
        }

        public List<PhotoFileM> Photos => _images;

        public GridLength ParentGridLenght
        {
            get => _parentGridLenght;
            set => this.OnPropertyChanged(ref _parentGridLenght, value, () => ParentGridLenght);
        }

        public GridLength CurrentGridLenght
        {
            get => _currentGridLenght;
            set => this.OnPropertyChanged(ref _currentGridLenght, value, () => CurrentGridLenght);
        }

        public List<string> UsageStatictic { get; set; }

        public GridLength ChildGridLenght
        {
            get => _childGridLenght;
            set => this.OnPropertyChanged(ref _childGridLenght, value, () => ChildGridLenght);
        }

        public List<PhotoFileM> ChildPhotos
        {
            get => _childPhotos;
            set => this.OnPropertyChanged(ref _childPhotos, value, () => ChildPhotos);
        }

        public PhotoFileM SelectedChildPhotos
        {
            get => _selectedChildphotos;
            set
            {
                // Null is ignored, so clearing the child list's selection leaves the current image
                // as it is; a non-null child becomes the selected image.
                if (value != null)
                {
                    SelectedImage = value;
                }
            }
        }

        public int RotateAngle
        {
            get => _rotateAngle;
            set => this.OnPropertyChanged(ref _rotateAngle, value, () => RotateAngle);
        }

        public int IncrementZoom
        {
            get => _incrementZoom;
            set => this.OnPropertyChanged(ref _incrementZoom, value, () => IncrementZoom);
        }

        public int DecrementZoom
        {
            get => _decrementZoom;
            set => this.OnPropertyChanged(ref _decrementZoom, value, () => DecrementZoom);
        }

        public ReactiveCommand<string, Unit> SwitchImageCmd =>
            _switchImageCmd ?? (_switchImageCmd = ReactiveCommand.Create<string>(SwitchImage));

        /// <summary>
        /// Left is allowed only when the current index is above 0, and right only below the last
        /// index; any other string returns false. A current file missing from Photos has index -1,
        /// which allows right and then moves to Photos[0].
        /// </summary>
        private bool CanSwitchImage(string obj)
        {
            if (obj == "left")
            {
                if (Photos.IndexOf(CurrentFile) > 0)
                {
                    return true;
                }
            }
            else if (obj == "right" && Photos.IndexOf(CurrentFile) < Photos.Count - 1)
            {
                return true;
            }
            return false;
        }

        private void SwitchImage(string obj)
        {
            if (!CanSwitchImage(obj))
            {
                return;
            }
            RotateAngle = 0;
            if (obj.ToString() == "left")
            {
                int index = Photos.IndexOf(CurrentFile);
                if (index > 0)
                {
                    CurrentFile = Photos[index - 1];
                }
            }
            else if (obj.ToString() == "right")
            {
                int index = Photos.IndexOf(CurrentFile);
                if (index < Photos.Count - 1)
                {
                    CurrentFile = Photos[index + 1];
                }
            }
            // Syncs the list selection, which assigns CurrentFile again through SelectedImage and
            // reruns the parent and child lookup for the same photo.
            SelectedImage = CurrentFile;
        }

        public ReactiveCommand<string, Unit> RotateImageCmd =>
            _rotateImageCmd ?? (_rotateImageCmd = ReactiveCommand.Create<string>(RotateImage));

        public void RotateImage(string parameter)
        {
            // Any parameter other than "right" turns counter-clockwise; for example right, right,
            // left from 0 gives 90, 180, 90.
            bool clockwise = parameter == "right";
            RotateAngle = RotateAngle + (clockwise ? 90 : -90);
        }

        /// <summary>
        /// CanExecute is re-evaluated through WhenAny each time CurrentFile changes, so the command
        /// is disabled while no file is current.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OpenDefaultAppCmd =>
            _openDefaultAppCmd ?? (_openDefaultAppCmd = ReactiveCommand.Create(OpenDefaultApp,
                this.WhenAny(w => w.CurrentFile, _ => CanOpenDefaultApp())));

        private bool CanOpenDefaultApp()
        {
            return CurrentFile != null;
        }

        private void OpenDefaultApp()
        {
            if (!CanOpenDefaultApp())
            {
                return;
            }
            _osProcessService.Start(CurrentFile.FilePath);
        }

        /// <summary>
        /// Enabled only while a parent photo has been resolved for the current file.
        /// </summary>
        public ICommand ReturnOldCurrentImageCmd =>
            _returnOldCurrentImageCmd ?? (_returnOldCurrentImageCmd = ReactiveCommand.Create(ReturnOldCurrentImage,
                this.WhenAny(w => w.ParentFile, _ => CanReturnOldCurrentImage())));

        private bool CanReturnOldCurrentImage()
        {
            return ParentFile != null;
        }

        private void ReturnOldCurrentImage()
        {
            if (!CanReturnOldCurrentImage())
            {
                return;
            }
            SelectedChildPhotos = null;
            // Selectable is lowered before jumping to the parent; the CurrentFile chain triggered
            // by the next line raises it again in CheckChildPhotos.
            Selectable = false;
            SelectedImage = ParentFile;
        }

        public ReactiveCommand<PhotoFileM, Unit> CreateChildTaskCmd =>
            _createChildTaskCmd ?? (_createChildTaskCmd = ReactiveCommand.CreateFromTask<PhotoFileM>(CreateChildTask));

        private async Task CreateChildTask(PhotoFileM photo)
        {
            try
            {
                // The parent task is taken from the current photo, not from photo; the dictionary
                // maps photo's path to the parent task's attachment with the same Id, or to null
                // when none matches.
                TaskUnit parentTask = CurrentFile.Task.GetModel();
                var attachments = new Dictionary<string, FileEntry>
                {
                    { photo.FilePath, parentTask.Attachments.FirstOrDefault(w => w.Id == photo.Id) }
                };
                await _dialogOpenService.OpenTaskCreationVM(false, null, null, parentTask, null, null, null, _locationPoint, attachments);
            }
            catch (Exception ex)
            {
                // Errors from building the model or from the dialog are logged, not rethrown, so
                // the command's task still completes normally.
                _logger.LogError(ex, "Error in CreateChildTask");
            }
        }

        public ReactiveCommand<string, Unit> ImageZoomCmd =>
            _imageZoomCmd ?? (_imageZoomCmd = ReactiveCommand.Create<string>(ImageZoom));

        private void ImageZoom(string obj)
        {
            if (obj == "Increment")
            {
                // For example, Increment twice gives IncrementZoom 2 and DecrementZoom 0; a
                // following Decrement gives DecrementZoom -1 and IncrementZoom 0.
                IncrementZoom += 1;
                if (DecrementZoom <= 0)
                {
                    DecrementZoom = 0;
                }
            }
            if (obj == "Decrement")
            {
                DecrementZoom -= 1;
                if (IncrementZoom > 0)
                {
                    IncrementZoom = 0;
                }
            }
            // Both counters are announced after every call, including an unrecognized parameter
            // where neither of them changed.
            this.RaisePropertyChanged(nameof(DecrementZoom));
            this.RaisePropertyChanged(nameof(IncrementZoom));
        }

        private void ParentFileIsNotNull()
        {
            // The first photo whose RemoteFileName or Name equals ParentTemplateName becomes the
            // parent; the result is null when no photo matches.
            ParentFile = Photos.FirstOrDefault(w => w.RemoteFileName == CurrentFile.ParentTemplateName || w.Name == CurrentFile.ParentTemplateName);
            ParentGridLenght = new GridLength(1, GridUnitType.Star);
            CheckChildPhotos();
            if (ParentFile == null)
            {
                ParentGridLenght = new GridLength(0);
            }
            else
            {
                ParentGridLenght = new GridLength(1, GridUnitType.Star);
            }

            // Only when both photos have beacons does each current beacon receive the parent's
            // beacon models, followed by a refresh of the beacon views.
            if (CurrentFile.Beacons.Any() && ParentFile != null && ParentFile.Beacons.Any())
            {
                foreach (BeaconM beacon in CurrentFile.Beacons)
                {
                    beacon.SetParentBeacons(ParentFile.Beacons.Select(w => w.GetModel()));
                }
                CurrentFile.RefreshBeaconViews();
            }

            if (ParentFile != null && ParentFile.Beacons.Any())
            {
                foreach (BeaconM beacon in ParentFile.Beacons)
                {
                    // UUIDs are compared lower-cased and trimmed, so " AB " matches "ab"; only
                    // parent beacons with no such match on the current photo are added.
                    if (CurrentFile.Beacons.FirstOrDefault(w => w.UUID.ToLower().Trim() == beacon.UUID.ToLower().Trim()) == null)
                    {
                        CurrentFile.AddParentBeacon(beacon.GetModel());
                    }
                }
            }
        }

        private void CheckChildPhotos()
        {
            // Children are photos whose ParentTemplateName equals the current photo's Name or
            // RemoteFileName, compared case-sensitively by Equals.
            ChildPhotos = Photos.Where(w => w.ParentTemplateName != null && (w.ParentTemplateName.Equals(CurrentFile.Name) || w.ParentTemplateName.Equals(CurrentFile.RemoteFileName))).ToList();
            // An empty result is stored as null and collapses the child pane, so ChildPhotos is
            // null rather than an empty list when there are no children.
            if (ChildPhotos == null || ChildPhotos.Count() == 0)
            {
                ChildGridLenght = new GridLength(0);
                ChildPhotos = null;
            }
            else
            {
                ChildGridLenght = new GridLength(1, GridUnitType.Star);
            }
            Selectable = true;
        }
    }
}
