using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Controls.UserAvatar.Interfaces;

internal interface IEditUserProfile
{
	/// <summary>The user's changes from the profile window, or null when it was cancelled.</summary>
	Task<UserEdit?> EditedUserTask(User currentUser, Window window);
}
