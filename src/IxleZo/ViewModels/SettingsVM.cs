/*
 * Edits application settings in a dialog: sort order, UI language, image resize, image quality and
 * a task cache size. The constructor loads a SettingsM from the settings service. Most properties
 * read and write that model directly, but the task cache is kept as text until Apply. Apply
 * validates the text, copies it into the model, hands the model to UpdateSettings and closes the
 * window with true. Init must supply the owner window before Apply can show an error dialog.
 */
using Avalonia.Controls;
using IxleZo.Models.Settings;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;

namespace IxleZo.ViewModels
{

    internal class SettingsVM : ViewModelBase
    {

        #region service

        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingsManagerService _settingsManagerService;
        private readonly ILocalizationService _ls;
        private readonly ILogger<SettingsVM> _logger;
        private readonly IDialogOpenService _dialogOpenService;

        #endregion

        #region Property

        /// <summary>
        /// The settings object returned by GetSettings. The bound properties edit it in place.
        /// </summary>
        private SettingsM _model;

        public List<CultureInfo> AvailableCultures { get; } = new List<CultureInfo>();

        public int SortType
        {
            get
            {
                return _model.SortType;
            }
            set
            {
                _model.SortType = value;
                this.RaisePropertyChanged();
            }
        }
        public int SortDirection
        {
            get
            {
                return _model.SortDirection;
            }
            set
            {
                _model.SortDirection = value;
                this.RaisePropertyChanged();
            }
        }

        public CultureInfo SelectedCulture
        {
            // Finds the loaded culture whose two-letter code matches the stored one, ignoring
            // case. Returns null if the stored code has no matching .lang file.
            get => AvailableCultures.FirstOrDefault(x => string.Equals(x.TwoLetterISOLanguageName, _model.SelectedCulture, StringComparison.CurrentCultureIgnoreCase));
            set
            {
                // Only the two-letter code is stored, for example "de" for German. A null
                // selection clears it.
                _model.SelectedCulture = value == null ? null : value.TwoLetterISOLanguageName;
                this.RaisePropertyChanged();
            }
        }

        public List<ImageSize> ImageSizes { get; } = new List<ImageSize>();
        /// <summary>
        /// Index 0 means no resizing, and index n means a square of 400·n pixels. For example,
        /// index 3 gives 1200 × 1200. These match the entries LoadImageSizeList builds at the same
        /// positions.
        /// </summary>
        public int ImageSizeSelectedIndex
        {
            get
            {
                return _model.ImageSizeSelectedIndex;
            }
            set
            {
                if (value == 0)
                {
                    _model.ImageSize = null;
                }
                else
                {
                    _model.ImageSize = new ImageSize
                    {
                        Height = 400 * value,
                        Width = 400 * value
                    };
                }
                _model.ImageSizeSelectedIndex = value;

                this.RaisePropertyChanged();
            }
        }

        public int ImageQualityValue
        {
            get
            {
                return _model.ImageQuality;
            }
            set
            {
                _model.ImageQuality = value;
                this.RaisePropertyChanged();
            }
        }



        /// <summary>
        /// Held as text so that unparsable input can sit in the field. It reaches the model only in
        /// Apply, after CanApply accepts it.
        /// </summary>
        private string _taskCacheStr;
        public string TaskCacheStr
        {
            get
            {
                return _taskCacheStr;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _taskCacheStr, value);
            }
        }

        #endregion

        public SettingsVM(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _settingsManagerService = _serviceProvider.GetRequiredService<ISettingsManagerService>();
            _ls = _serviceProvider.GetRequiredService<ILocalizationService>();
            _logger = _serviceProvider.GetRequiredService<ILogger<SettingsVM>>();
            _dialogOpenService = _serviceProvider.GetRequiredService<IDialogOpenService>();

            // Загружаем текущее состояние настроек 
            _model = _settingsManagerService.GetSettings();

            // Must run after the model is loaded, because it reads TaskCache from it.
            TaskCacheStr = _model.TaskCache.ToString();

            // Culture loading must follow model loading, since it checks and may set the stored
            // culture.
            LoadAvailableCultures();
            LoadImageSizeList();
        }

        #region command

        private IWindowOwner _currentWindow;

        private ReactiveCommand<Window, Unit> _applyCmd;
        public ReactiveCommand<Window, Unit> ApplyCmd
        {
            get
            {
                // Re-evaluates CanApply whenever one of the six bound properties changes. Only
                // TaskCacheStr can change the result.
                return _applyCmd ?? (_applyCmd = ReactiveCommand.Create<Window>(Apply,
                    this.WhenAnyValue(
                        w => w.SortType,
                        w => w.SortDirection,
                        w => w.SelectedCulture,
                        w => w.ImageSizeSelectedIndex,
                        w => w.ImageQualityValue,
                        w => w.TaskCacheStr,
                        (sortType, sortDirection, selectedCulture, imageSizeSelectedIndex, imageQualityValue, taskCacheStr) => CanApply())));
            }
        }
        /// <summary>
        /// Accepts only whole numbers from 10 to 30000. For example, "100" passes, while "5", "abc"
        /// and "" fail.
        /// </summary>
        private bool CanApply()
        {
            int temp;

            // Минимум 10, максимум 30000
            if (string.IsNullOrWhiteSpace(TaskCacheStr) || !int.TryParse(TaskCacheStr, out temp))
            {
                return false;
            }
            if (temp < 10 || temp > 30000)
            {
                return false;
            }

            return true;
        }
        private async void Apply(Window arg)
        {
            _logger.LogInformation("Apply");

            // Repeats the check, because the command can be invoked directly.
            if (!CanApply())
            {
                return;
            }

            try
            {
                // Parse cannot fail here, since CanApply has just accepted the text.
                _model.TaskCache = int.Parse(TaskCacheStr);

                _settingsManagerService.UpdateSettings(_model);
                arg.Close(true);
            }
            catch (Exception e)
            {
                // Errors from parsing or UpdateSettings are shown with the window set by Init as
                // owner, and the dialog stays open.
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _currentWindow.GetWindow());
            }
        }

        private ReactiveCommand<Window, Unit> _cancelCmd;
        public ReactiveCommand<Window, Unit> CancelCmd
        {
            get
            {
                // Closes with false, leaving UpdateSettings uncalled.
                return _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Cancel));
            }
        }
        private void Cancel(Window obj)
        {
            obj.Close(false);
        }

        #endregion

        #region Method

        public void Init(IWindowOwner owner)
        {
            _currentWindow = owner;
        }

        private void LoadAvailableCultures()
        {
            // Looks in a "Localization" folder resolved against the current working directory.
            DirectoryInfo dictionaryInfo = new DirectoryInfo("Localization");
            foreach (FileSystemInfo file in dictionaryInfo.GetFileSystemInfos("*.lang"))
            {
                try
                {
                    // Takes the text before the first dot as the culture code, so "de.lang" gives
                    // "de". Names whose prefix is not two characters long are skipped.
                    string culture = file.Name.Split('.').First();
                    if (culture.Length != 2)
                    {
                        continue;
                    }

                    CultureInfo cultureInfo = CultureInfo.GetCultureInfo(culture);
                    AvailableCultures.Add(cultureInfo);
                }
                catch (Exception e)
                {
                    // A file whose code CultureInfo rejects is logged and skipped, and the loop
                    // goes on.
                    _logger.LogError(e, "Error in LoadAvailableCultures");
                }
            }

            // Only when no culture is stored does this choose one. It tries the UI culture's
            // language first, then "en". It stays null if neither has a .lang file.
            if (_model.SelectedCulture == null)
            {
                var culture = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;

                var tempCulture = AvailableCultures.FirstOrDefault(x => 
                string.Equals(x.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.CurrentCultureIgnoreCase));
                if (tempCulture == null)
                {
                    tempCulture = AvailableCultures.FirstOrDefault(x => 
                    string.Equals(x.TwoLetterISOLanguageName, "en", StringComparison.CurrentCultureIgnoreCase));
                }
                SelectedCulture = tempCulture;
            }
        }

        private void LoadImageSizeList()
        {
            // The first entry maps to index 0 and leaves the size unset, meaning no resize.
            ImageSizes.Add(new ImageSize
            {
                Name = _ls["SettingsImageSizeDontChange"]
            });

            // Adds eight square sizes from 400 up to 3200 pixels in steps of 400.
            for (int i = 1; i <= 8; i++)
            {
                ImageSizes.Add(new ImageSize
                {
                    Name = $"{400 * i} × {400 * i}",
                    Height = 400 * i,
                    Width = 400 * i
                });
            }
        }

        #endregion
    }
}
