/*
 * Backs the profile edit dialog: Load copies the user's name, email, phone, password and type into
 * editable properties and splits the dictionary tags into selected and unselected lists. The tag
 * commands move tags between the two lists, and SaveCmd stays enabled only while CanSave finds a
 * difference from the original user. Save asks for confirmation, records the password to send, and
 * closes the window with true. GetUserEdit, called after that, turns the differences into a
 * UserEdit. Load must run before the other members, and Save before GetUserEdit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Services.DialogOpenService;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using ReactiveUI;

namespace IxleZo.Controls.UserAvatar.ViewModels;

internal class UserProfileEditVM : ViewModelBase, IDataErrorInfo
{
	private readonly IAppDictionariesService _modelDictionariesProvider;
	private readonly IUsersService _usersService;
	private readonly IDialogOpenService _dialogOpenService;
	private readonly ILocalizationService _localizationService;
	private readonly User _currentUser;

	private string? _fullName;
	private string? _email;
	private string? _phone;
	private string? _password;
	private string? _editedPassword;
	private UserType? _selectedUserType;

	private ObservableCollection<Tag>? _selectedUserTags;

	private ObservableCollection<Tag>? _unSelectedUserTags;

	public UserProfileEditVM(User currentUser, IAppDictionariesService modelDictionariesProvider, IUsersService usersService,
		IDialogOpenService dialogOpenService, ILocalizationService localizationService)
	{
		_currentUser = currentUser;
		_modelDictionariesProvider = modelDictionariesProvider;
		_usersService = usersService;
		_dialogOpenService = dialogOpenService;
		_localizationService = localizationService;

		SelectedUserTags = new ObservableCollection<Tag>();
		UnSelectedUserTags = new ObservableCollection<Tag>();
	}

	/// <summary>
	/// IDataErrorInfo: there is never an object-level error, and the indexer checks only Email; an
	/// empty string means the column is valid.
	/// </summary>
	public string? Error => null;
	
	public string this[string columnName]
	{
		get
		{
			var error = "";

			switch (columnName)
			{
				case nameof(Email):
					if (IsValidEmail() == false) error = "Not valid email";
					break;
			}

			return error;
		}
	}

	public string? FullName
	{
		get => _fullName;
		set => OnPropertyChanged(ref _fullName, value, () => FullName);
	}

	public string? Email
	{
		get => _email;
		set => OnPropertyChanged(ref _email, value, () => Email);
	}

	public string? Phone
	{
		get => _phone;
		set => OnPropertyChanged(ref _phone, value, () => Phone);
	}

	public string? Password
	{
		get => _password;
		set => this.RaiseAndSetIfChanged(ref _password, value);
	}

	public ObservableCollection<Tag>? UserTags { get; private set; }

	public ObservableCollection<Tag>? SelectedUserTags
	{
		get => _selectedUserTags;
		set => OnPropertyChanged(ref _selectedUserTags, value, () => SelectedUserTags);
	}

	public ObservableCollection<Tag>? UnSelectedUserTags
	{
		get => _unSelectedUserTags;
		set => OnPropertyChanged(ref _unSelectedUserTags, value, () => UnSelectedUserTags);
	}

	private Tag? _selectedTag;

	public Tag? SelectedTag
	{
		get => _selectedTag;
		set => OnPropertyChanged(ref _selectedTag, value, () => SelectedTag);
	}

	public IEnumerable<UserType>? UserTypes { get; private set; }

	public UserType? SelectedUserType
	{
		get => _selectedUserType;
		set => OnPropertyChanged(ref _selectedUserType, value, () => SelectedUserType);
	}

	/// <summary>
	/// True for three roles: SuperAdministrator, StatePowerOrgAdmin and Operator.
	/// </summary>
	public bool IsAdmin => _currentUser.Role == CerebellumRestLib.Models.Enums.UserRole.SuperAdministrator ||
	                       _currentUser.Role == CerebellumRestLib.Models.Enums.UserRole.StatePowerOrgAdmin ||
	                       _currentUser.Role == CerebellumRestLib.Models.Enums.UserRole.Operator;


	/// <summary>
	/// Its value carries no meaning; only the flip on each tag move matters.
	/// </summary>
	private bool _hasChange;
	public bool HasChange
	{
		get => _hasChange;
		private set => OnPropertyChanged(ref _hasChange, value, () => HasChange);
	}

	public async Task Load()
	{
		FullName = _currentUser.FullName;
		Email = _currentUser?.UserInfo?.Email;
		Phone = _currentUser?.UserInfo?.Phone;
		UserTypes = await _usersService.GetUserTypes(1, 1000);
		Password = _currentUser.Password;

		if (UserTags == null)
		{
			UserTags = new ObservableCollection<Tag>();
		}
		// Dictionary tags are appended to UserTags, so UserTags holds every known tag.
		_modelDictionariesProvider.GetUserTags().ToList().ForEach(w => UserTags.Add(w));
		
		//Заполнение множества выбранных тегов пользователя
		SelectedUserTags.Clear();
		
		// Membership is decided by Id, not by reference. For example, if the user has tags {1, 2}
		// and the dictionary has {1, 2, 3}, then 1 and 2 go to SelectedUserTags and 3 goes to
		// UnSelectedUserTags.
		foreach (var item in UserTags)
		{
			if (_currentUser.Tags.Any(t => t.Id == item.Id))
			{
				SelectedUserTags.Add( item);
			}
			else
			{
				UnSelectedUserTags.Add( item);
			}
		}
		
		// UserTypes and UserTags are auto-properties that raise no notification when set, so the
		// view is told about them here.
		OnPropertyChanged(() => UserTypes);
		// Preselects the user's current type by Id; if it is not in the fetched list, the result
		// is null and CanSave stays false.
		SelectedUserType = UserTypes?.FirstOrDefault(w => w.Id == _currentUser.UserType.Id);
		OnPropertyChanged(() => SelectedUserTags);
		OnPropertyChanged(() => UserTags);
	}

	/// <summary>
	/// Each field is set only when it differs from the original user and is null otherwise.
	/// Password is always _editedPassword, which Save fills with either the new or the unchanged
	/// password.
	/// </summary>
	public UserEdit GetUserEdit()
	{
		return new UserEdit
		{
			Fio = FullName != _currentUser.FullName ? FullName : null,
			Email = Email != _currentUser?.UserInfo?.Email ? Email : null,
			Phone = Phone != _currentUser?.UserInfo?.Phone ? Phone : null,
			Password = _editedPassword,
			UserType = SelectedUserType!.Id != _currentUser.UserType.Id ? SelectedUserType : null,
			UserTags = GetUserTags()
		};
	}

	private ReactiveCommand<Window, Unit>? _saveCmd;
	/// <summary>
	/// Tag edits replace no property, so HasChange is watched to re-run CanSave after each add or
	/// remove. SelectedUserType is watched as well, so changing it alone re-runs CanSave.
	/// </summary>
	public ReactiveCommand<Window, Unit> SaveCmd  => _saveCmd ??= ReactiveCommand.CreateFromTask<Window>(Save,
		this.WhenAnyValue(
			w=>w.Password,
			w=>w.FullName,
			w=>w.Email,
			w=>w.Phone,
			w=>w.SelectedUserTags,
			w=>w.HasChange,
			w=>w.SelectedUserType,
			(_, _, _, _, _, _, _) => CanSave()));
        
	/// <summary>
	/// The checks run in order and the first match wins. A null user type blocks saving whatever
	/// else changed. A blank name does not count as a change, but a cleared phone does. An email
	/// change counts only if IsValidEmail passes. A password counts only at eight or more
	/// characters and when it differs, so "abc" never enables saving.
	/// </summary>
	private bool CanSave()
	{
		if (SelectedUserType == null) return false;
		if (!string.IsNullOrWhiteSpace(FullName) && FullName != _currentUser.FullName) return true;
		if (Email != _currentUser?.UserInfo?.Email && IsValidEmail()) return true;
		if (Phone != _currentUser?.UserInfo?.Phone) return true;
		if (SelectedUserType?.Id != _currentUser?.UserType.Id) return true;
		if (ChangeTags()) return true;
		if (!string.IsNullOrWhiteSpace(Password) && Password.Length >= 8 && Password.Equals(_currentUser.Password) == false)
			return true;
		return false;
	}

	private async Task Save(Window window)
	{
		// The CanSave check is repeated here, so a Save reached with nothing to save returns
		// without asking.
		if (!CanSave()) return;
		if (await _dialogOpenService.Show(_localizationService.Loc("EditProfileDialog"), _localizationService.Loc("EditProfileTitle"), EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.No)
			return;

		// Applies the same password rule as CanSave; otherwise the current password is kept.
		if (!string.IsNullOrWhiteSpace(Password) && Password.Length >= 8 && Password != _currentUser.Password)
			_editedPassword = Password;
		else
			_editedPassword = _currentUser.Password;

		// A true result makes the caller go on to GetUserEdit; Close passes false, which makes the
		// caller return null.
		window.Close(true);
	}

	private ReactiveCommand<Window, Unit>? _closeCmd;
	public ReactiveCommand<Window, Unit> CloseCmd => _closeCmd ??= ReactiveCommand.Create<Window>(Close);

	private void Close(Window window)
	{
		window.Close(false);
	}

	private ReactiveCommand<Unit, Unit>? _addTagCmd;
	/// <summary>
	/// Enabled only while a tag is selected in the view.
	/// </summary>
	public ReactiveCommand<Unit, Unit> AddTagCmd => _addTagCmd ??= ReactiveCommand.Create(AddTag,
		this.WhenAny(x => x.SelectedTag, (selectedLayer) => SelectedTag != null));

	private void AddTag()
	{
		// Looks up the instance held in UserTags by Id, so that this same object is moved between
		// the two lists.
		var tag = UserTags.FirstOrDefault(w => w.Id == SelectedTag!.Id);
        
		UnSelectedUserTags.Remove( tag);
		SelectedUserTags.Add( tag);

		HasChange = !HasChange;
	}

	private ReactiveCommand<Tag, Unit>? _removeTagCmd;
	public ReactiveCommand<Tag, Unit> RemoveTagCmd => _removeTagCmd ??= ReactiveCommand.Create<Tag>(RemoveTag);

	private void RemoveTag(Tag tag)
	{
		// The reverse of AddTag: the tag goes back to the unselected list.
		UnSelectedUserTags.Add( tag);
		SelectedUserTags.Remove( tag);

		HasChange = !HasChange;
	}

	#region Utils methods

	/// <summary>
	/// Получение тегов пользователя
	/// </summary>
	private UserTagsEdit? GetUserTags()
	{
		//Список тегов, которые добавлены
		var addedTags = SelectedUserTags.Where(w =>
			_currentUser?.Tags.Any(t => t.Id == w.Id) == false);
		//Список тегов, которые требуется убрать
		var removedTags = _currentUser.Tags.Where(w =>
			SelectedUserTags?.Any(t => t.Id == w.Id) == false);
		
		// For example, original tags {1, 2} and selected {2, 3} give Add [3] and Remove [1]. When
		// no tags were added or removed, null is returned.
		if (addedTags.Count() > 0 || removedTags.Count() > 0)
			return new UserTagsEdit
			{
				Add = addedTags.ToList(),
				Remove = removedTags.ToList()
			};
		else
			return null;
	}
	
	/// <summary>
	/// Определение наличия изменения в тегах пользователя
	/// </summary>
	private bool ChangeTags()
	{
		//Список тегов, которые добавлены
		var addedTags = SelectedUserTags.Where(w =>
			_currentUser?.Tags.Any(t => t.Id == w.Id) == false);
		//Список тегов, которые требуется убрать
		var removedTags = _currentUser.Tags.Where(w =>
			SelectedUserTags?.Any(t => t.Id == w.Id) == false);
		
		// The same comparison as GetUserTags; this is true exactly when GetUserTags would return a
		// non-null result.
		if (addedTags.Count() > 0 || removedTags.Count() > 0)
			return true;
		else
			return false;
	}
	
	private bool IsValidEmail()
	{
		// An empty or whitespace email counts as valid, so a cleared email passes both the check
		// here and the Email column error.
		if (string.IsNullOrWhiteSpace(Email)) return true;
        
		var isEmail = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");
		return isEmail.IsMatch(Email);
	}
	
	#endregion
}
