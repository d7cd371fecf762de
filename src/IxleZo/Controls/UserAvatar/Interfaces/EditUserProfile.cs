/*
 * Opens a modal profile editor for the given user and returns the edits made in it. A
 * UserProfileEditVM is built from the injected services, bound to a UserProfileEditV, loaded once
 * the view raises Loaded, and shown as a dialog over the owner window. Only a dialog result of
 * true yields the view model's UserEdit; cancelling gives null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.UserAvatar.ViewModels;
using IxleZo.Controls.UserAvatar.Views;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Controls.UserAvatar.Interfaces;

internal class EditUserProfile : IEditUserProfile
{
	private readonly IAppDictionariesService _modelDictionariesProvider;
	private readonly IUsersService _usersService;
	private readonly IDialogOpenService _dialogOpenService;
	private readonly ILocalizationService _localizationService;

	public EditUserProfile(IAppDictionariesService modelDictionariesProvider, IUsersService usersService, IDialogOpenService dialogOpenService, ILocalizationService localizationService)
	{
		_modelDictionariesProvider = modelDictionariesProvider;
		_usersService = usersService;
		_dialogOpenService = dialogOpenService;
		_localizationService = localizationService;
	}
	
	public async Task<UserEdit?> EditedUserTask(User currentUser, Window window)
	{
		try
		{
			var userProfileEditVm = new UserProfileEditVM(currentUser, _modelDictionariesProvider, _usersService,
				_dialogOpenService, _localizationService);
			
			var profileV = new UserProfileEditV
			{
				DataContext = userProfileEditVm
			};
        
			// Loading starts once the view is on screen; a failure is reported in a message box
			// owned by the dialog, and the dialog stays open.
			profileV.Loaded += async (o, e) =>
			{
				try
				{
					await userProfileEditVm.Load();
				}
				catch (Exception ex)
				{
					await _dialogOpenService.Show(ex.Message, _localizationService.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, profileV);
				}
			};
        
			if (!(await profileV.ShowDialog<bool>(window))) return null;
			return userProfileEditVm.GetUserEdit();
		}
		catch
		{
			// Any exception while building or showing the dialog is treated like a cancel.
			return null;
		}
	}
}
