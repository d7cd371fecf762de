/*
 * Shows one user's profile card: the avatar image, initials when there is no avatar, organization,
 * role, tags and contact fields. It also offers commands to delete or replace the avatar and to
 * edit the profile. Load must run first, because it stores the user and cache folder that every
 * command and property reads. Load resolves the lookups, then SetInitials, LoadUserTags and
 * SetAvatar fill the display state, and CurrentPropertyChanged notifies the bindings. Each command
 * calls the server inside a progress-bar UserTask, writes the server's answer back into the same
 * User object and reruns those helpers to refresh the view.
 */
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using IxleZo.Controls.UserAvatar.Interfaces;

namespace IxleZo.Controls.UserAvatar.ViewModels
{
    /// <summary>
    /// Commands dereference _currentUser without a null check, so they work only after Load has
    /// received a non-null user and before RemoveAvatar clears it.
    /// </summary>
    class UserAvatarVM : ViewModelBase
    {

        private readonly ILogger<UserAvatarVM> _logger;
        private readonly IUsersService _usersService;
        private readonly IFileService _fileService;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly IActiveMapUsersService _activeMapUsersService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _localizationService;
        private readonly IViewsService _viewsService;
        private readonly IFilesLoaderService _filesLoaderService;
        private readonly IEditUserProfile _editUserProfile;

        private readonly IProgressBarService _progressBarService;

        /// <summary>
        /// This is the same reference the caller passed to Load, so the in-place updates made by
        /// the commands (avatar date, profile fields, tags) are visible to whoever holds that User.
        /// </summary>
        private User _currentUser;
        /// <summary>
        /// Folder for downloaded avatar files, set by Load; EditAvatar reuses this stored value
        /// when it reloads the image.
        /// </summary>
        private string _cacheFolder;

        private ReactiveCommand<Unit, Unit> _deleteAvatarCmd;
        private ReactiveCommand<Unit, Unit> _editAvatarCmd;

        private ICommand _editUserProfileCmd;

        /// <summary>
        /// Stays null while the user has no AvatarUpdateDate; the view then has Initial to show
        /// instead, and DeleteAvatarCmd can run only while this is non-null.
        /// </summary>
        public Bitmap UserAvatar { get; private set; }
        public ObservableCollection<Tag> Tags { get; set; }
        public string Organization { get; private set; }
        public string UserRole { get; private set; }
        public string Initial { get; private set; }
        /// <summary>
        /// Empty or whitespace-only values are returned as null, so a blank email and a missing one
        /// look the same to bindings; Phone follows the same rule.
        /// </summary>
        public string Email
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_currentUser?.UserInfo?.Email))
                    return _currentUser?.UserInfo?.Email;
                else
                    return null;
            }
        }
        public string Phone
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_currentUser?.UserInfo?.Phone))
                    return _currentUser?.UserInfo?.Phone;
                else
                    return null;
            }
        }
        public string Login { get { return _currentUser?.Username; } }
        public string FullName { get { return _currentUser?.FullName; } }

        public UserAvatarVM(ILogger<UserAvatarVM> logger,
            IUsersService usersService,
            IFileService fileService,
            IAppDictionariesService modelDictionariesProvider,
            IActiveMapUsersService activeMapUsersService,
            IDialogOpenService dialogOpenService,
            ILocalizationService localizationService,
            IProgressBarServiceFabric progressBarServiceFabric,
            IViewsService viewsService,
            IFilesLoaderService filesLoaderService,
            IEditUserProfile editUserProfile
            )
        {
            _logger = logger;
            _usersService = usersService;
            _fileService = fileService;
            _modelDictionariesProvider = modelDictionariesProvider;
            _activeMapUsersService = activeMapUsersService;
            _dialogOpenService = dialogOpenService;
            _localizationService = localizationService;
            // The progress service is obtained once here, and all three commands add and remove
            // their UserTask on this one instance.
            _progressBarService = progressBarServiceFabric.CreateProgressBarService();
            _viewsService = viewsService;
            _filesLoaderService = filesLoaderService;
            _editUserProfile = editUserProfile;
        }

        /// <summary>
        /// A null user returns before anything is assigned, leaving the previous user's state on
        /// screen. SetInitials runs before SetAvatar, so the bitmap is cleared before any new image
        /// is loaded.
        /// </summary>
        public async Task Load(User user, string cacheFolder)
        {
            _logger.LogDebug($"Load user '{user?.Id}' avatar");
            if (user == null)
                return;
            _currentUser = user;


            _cacheFolder = cacheFolder;

            // Organization is the name of the first dictionary entry whose Id equals
            // DepartamentId, or null when none matches.
            Organization = _modelDictionariesProvider.GetOrganisations()
              .FirstOrDefault(w => w.Id == _currentUser.DepartamentId)?.Name;

            List<ActiveMapLayersRestAPI.Models.Rest.UserRole> userRoles = await _activeMapUsersService.GetUserRoles();
            // The Role enum is cast to int and matched against role Ids, e.g. a role value of 3
            // picks the role with Id 3; a null list or no match gives a null title.
            UserRole = userRoles?.FirstOrDefault(w => w.Id == (int)_currentUser.Role)?.Title;

            SetInitials();

            // The folder has to exist before SetAvatar writes a downloaded file into it.
            if (!Directory.Exists(cacheFolder))
                Directory.CreateDirectory(cacheFolder);

            LoadUserTags(user.Tags);
            await SetAvatar(_cacheFolder);

            CurrentPropertyChanged();
        }

        /// <summary>
        /// Clears only what is displayed, and nothing on the server. Organization and UserRole keep
        /// their old values, while Email, Phone, Login and FullName become null because they read
        /// the now-null _currentUser.
        /// </summary>
        public void RemoveAvatar()
        {
            UserAvatar = null;
            _currentUser = null;
            Initial = null;
            Tags = null;
            CurrentPropertyChanged();
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. On a failed copy the partial file is
        /// deleted so SetAvatar's existence check will not treat it as a cached image, and the
        /// exception is rethrown. The source stream is closed whether or not the copy succeeds.
        /// </summary>
        private async Task SaveAvatarFile(Stream file, string filePath)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    await file.CopyToAsync(stream);
            }
            catch
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
                throw;
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// A null or empty list clears the existing collection without raising a Tags change here;
        /// Load and EditUserProfile raise it afterwards through CurrentPropertyChanged.
        /// </summary>
        private void LoadUserTags(List<Tag> userTags)
        {
            _logger.LogDebug($"Load user tags. Count: {userTags?.Count}");
            if (userTags == null || userTags.Count <= 0)
            {
                Tags?.Clear();
                return;
            }

            if (Tags == null)
                Tags = new ObservableCollection<Tag>();

            Tags.Clear();
            // Each user tag is replaced by the dictionary entry with the same Id, keeping the
            // user's order. Ids that are not in the dictionary are dropped, and repeated Ids are
            // added once per occurrence.
            var sysTags = _modelDictionariesProvider.GetUserTags();
            foreach (var userTag in userTags)
            {
                var tag = sysTags.FirstOrDefault(w => w.Id == userTag.Id);
                if (tag != null)
                    Tags.Add(tag);
            }

            this.RaisePropertyChanged(nameof(Tags));
        }

        /// <summary>
        /// With no avatar date this returns without touching UserAvatar, which SetInitials has
        /// already set to null.
        /// </summary>
        private async Task SetAvatar(string cacheFolder)
        {
            if (_currentUser.AvatarUpdateDate == null)
                return;

            // The cache name joins the user Id and the update date's default string form, e.g.
            // user 42 becomes "42_" followed by that date text. A new update date therefore gives
            // a new file name and forces a fresh download.
            string avatarFile = Path.Combine(cacheFolder, $"{_currentUser.Id}_{_currentUser.AvatarUpdateDate}");

            if (!_fileService.Exists(avatarFile))
            {
                // The avatar is requested as a crop with the arguments 110 and 140, then written
                // to the cache before the Bitmap is read from that path.
                Stream avatar = await _usersService.GetUserAvatarCrop(_currentUser.Id, 110, 140);
                await SaveAvatarFile(avatar, avatarFile);
            }

            UserAvatar = new Bitmap(avatarFile);
            this.RaisePropertyChanged(nameof(UserAvatar));
        }

        /// <summary>
        /// Initials are built only when there is no avatar date; otherwise Initial stays null and
        /// the bitmap is shown.
        /// </summary>
        private void SetInitials()
        {
            Initial = null;
            if (!_currentUser.AvatarUpdateDate.HasValue)
            {
                UserAvatar = null;
                try
                {
                    // Each space-separated word adds its first letter in upper case, e.g. "anna
                    // maria smith" gives "AMS". The empty word left by a double space is skipped.
                    // A null FullName throws here and is logged, which leaves Initial null.
                    string[] words = _currentUser.FullName.Split(' ');
                    foreach (string word in words)
                    {
                        if (!string.IsNullOrWhiteSpace(word))
                            Initial += word[0].ToString().ToUpper();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Error in SetInitials");
                }

            }

            this.RaisePropertyChanged(nameof(Initial));
        }

        /// <summary>
        /// Email, Phone, Login and FullName are computed from _currentUser and raise nothing
        /// themselves, so this is how bindings learn that the user changed.
        /// </summary>
        private void CurrentPropertyChanged()
        {
            this.RaisePropertyChanged(nameof(Tags));
            this.RaisePropertyChanged(nameof(UserRole));
            this.RaisePropertyChanged(nameof(Organization));
            this.RaisePropertyChanged(nameof(Initial));
            this.RaisePropertyChanged(nameof(Email));
            this.RaisePropertyChanged(nameof(Phone));
            this.RaisePropertyChanged(nameof(Login));
            this.RaisePropertyChanged(nameof(UserAvatar));
            this.RaisePropertyChanged(nameof(FullName));
        }

        /// <summary>
        /// Created on first access. Its can-execute state follows UserAvatar through WhenAny, so it
        /// updates only when UserAvatar change notifications are raised.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DeleteAvatarCmd
        {
            get
            {
                return _deleteAvatarCmd ?? (_deleteAvatarCmd = ReactiveCommand.CreateFromTask(
                    DeleteAvatar,
                    this.WhenAny(w => w.UserAvatar, _ =>
                    {
                        return CanDeleteAvatar();
                    })));
            }
        }

        private bool CanDeleteAvatar()
        {
            return UserAvatar != null;
        }

        /// <summary>
        /// The can-delete guard is checked again because the command may be invoked directly.
        /// Failures are only logged here, with no error dialog, unlike the two edit commands.
        /// </summary>
        private async Task DeleteAvatar()
        {
            _logger.LogDebug($"Delete user '{_currentUser.Id}' avatar");
            if (!CanDeleteAvatar())
                return;

            Window window = _viewsService.GetCurrentOwner(true);
            EMessageBoxResult question = await _dialogOpenService.Show(
                                                   _localizationService.Loc("DeleteAvatarDialog"),
                                                   _localizationService.Loc("DeleteAvatarTitle"),
                                                   EMessageBoxButton.YesNo,
                                                   EMessageBoxImage.Question,
                                                   window);
            // Only an explicit No cancels; any other dialog result proceeds with the deletion.
            if (question == EMessageBoxResult.No)
                return;

            UserTask deleteAvatarTask = new UserTask(_progressBarService, _localizationService.Localize("DeleteAvatarTitle"));
            try
            {
                _progressBarService.AddUserTask(deleteAvatarTask);

                await _usersService.DeleteAvatar(_currentUser.Id);
                // Clearing the date makes SetInitials drop the bitmap and build initials from the
                // full name.
                _currentUser.AvatarUpdateDate = null;
                SetInitials();
                OnPropertyChanged(() => UserAvatar);
                await _dialogOpenService.Show(
                                  _localizationService.Loc("DeleteAvatarComplite"),
                                  _localizationService.Loc("DeleteAvatarTitle"),
                                  EMessageBoxButton.OK,
                                  EMessageBoxImage.Information,
                                  window);
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Error in DeleteAvatar");
            }
            finally
            {
                _progressBarService.RemoveUserTask(deleteAvatarTask);
            }
        }

        /// <summary>
        /// Has no can-execute condition, so it is available whether or not an avatar exists.
        /// </summary>
        public ReactiveCommand<Unit, Unit> EditAvatarCmd
        {
            get
            {
                return _editAvatarCmd ?? (_editAvatarCmd = ReactiveCommand.CreateFromTask(EditAvatar));
            }
        }

        /// <summary>
        /// The file dialog is opened with false as its first argument and a jpeg/jpg filter. A null
        /// result ends the command, and otherwise only the first path is used.
        /// </summary>
        private async Task EditAvatar()
        {
            _logger.LogDebug($"Edit user '{_currentUser.Id}' avatar");
            string[] file = await _dialogOpenService.OpenFileDialog(
                                       false,
                                       "*.jpeg|*.jpg",
                                       "Image File");
            if (file == null)
                return;

            Window window = _viewsService.GetCurrentOwner(true);
            EMessageBoxResult question = await _dialogOpenService.Show(
                                   _localizationService.Loc("EditAvatarDialog"),
                                   _localizationService.Loc("EditAvatarTitle"),
                                   EMessageBoxButton.YesNo,
                                   EMessageBoxImage.Question,
                                   window);
            if (question == EMessageBoxResult.No)
                return;

            UserTask editAvatarTask = new UserTask(_progressBarService, _localizationService.Localize("EditAvatarTitle"));
            try
            {
                _progressBarService.AddUserTask(editAvatarTask);

                // The chosen file is uploaded first, and the name the upload returns is then sent
                // as the only field of the UserEdit.
                string avatarFile = await _filesLoaderService.UploadFiles( new LocalFileModel { FileInfo = new FileInfo(file[0]) });
                UserEdit editUser = new UserEdit
                {
                    AvatarFileName = avatarFile
                };
                DepUser editorUser = await _usersService.EditUser(_currentUser.Id, editUser);
                // Copying the server's new update date changes the cache file name, so SetAvatar
                // downloads the new image rather than reusing the old file.
                _currentUser.AvatarUpdateDate = editorUser.AvatarUpdateDate;
                SetInitials();
                await SetAvatar(_cacheFolder);
                // The task is removed before the modal success dialog is shown; the finally block
                // also calls RemoveUserTask, which covers the exception path.
                _progressBarService.RemoveUserTask(editAvatarTask);

                await _dialogOpenService.Show(
                                  _localizationService.Loc("EditAvatarComplite"),
                                  _localizationService.Loc("EditAvatarTitle"),
                                  EMessageBoxButton.OK,
                                  EMessageBoxImage.Information,
                                  window);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in EditAvatar");
                // The raw exception message is shown to the user under the localized error title.
                await _dialogOpenService.Show(
                                  e.Message,
                                  _localizationService.Loc("Error"),
                                  EMessageBoxButton.OK,
                                  EMessageBoxImage.Error,
                                  window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(editAvatarTask);
            }
        }

        public ICommand EditUserProfileCmd
        {
            get
            {
                return _editUserProfileCmd ?? (_editUserProfileCmd = ReactiveCommand.CreateFromTask(EditUserProfile));
            }
        }

        /// <summary>
        /// The profile editor's result decides whether anything happens: a null UserEdit ends the
        /// command before any progress task is created.
        /// </summary>
        private async Task EditUserProfile()
        {
            Window window = _viewsService.GetCurrentOwner(true);
            UserEdit editedUser = await _editUserProfile.EditedUserTask(_currentUser, window);
            if (editedUser == null)
                return;

            UserTask editUserTask = new UserTask(_progressBarService, _localizationService.Localize("EditProfileTitle"));
            try
            {
                _progressBarService.AddUserTask(editUserTask);

                _logger.LogDebug($"Edit user '{_currentUser.Id}' profile");

                DepUser resultUser = await _usersService.EditUser(_currentUser.Id, editedUser);
                // Profile fields are copied from the server's response rather than from the edit,
                // so the display reflects what the server stored.
                _currentUser.UserInfo = resultUser.UserInfo;
                _currentUser.FullName = resultUser.Fio;
                // The password comes from the edit because the response is not read for it; a null
                // password in the edit keeps the current one.
                _currentUser.Password = editedUser.Password ?? _currentUser.Password;
                _currentUser.UserType = resultUser.UserType;
                _currentUser.Tags = resultUser.Tags;

                // Tags are rebuilt from the returned list and initials are recomputed from the
                // returned full name before all displayed properties are raised.
                LoadUserTags(_currentUser.Tags);
                SetInitials();
                CurrentPropertyChanged();

                _progressBarService.RemoveUserTask(editUserTask);
                await _dialogOpenService.Show(
                          _localizationService.Loc("EditProfileComplite"),
                          _localizationService.Loc("EditProfileTitle"),
                          EMessageBoxButton.OK,
                          EMessageBoxImage.Information,
                          window);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in EditUserProfile");
                await _dialogOpenService.Show(
                          e.Message,
                          _localizationService.Loc("Error"),
                          EMessageBoxButton.OK,
                          EMessageBoxImage.Error,
                          window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(editUserTask);
            }
        }
    }
}
