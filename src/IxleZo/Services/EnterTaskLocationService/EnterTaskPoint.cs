/*
 * Shows a modal dialog for picking a task's map location and returns a new point only when the
 * confirmed position differs from the one passed in. Init must run before EnterTaskLocation,
 * because the dialog is parented to the window it supplies. With no starting point, the dialog
 * opens at the first two values of the current user's map extent, or at a default MapPoint when
 * the extent is empty.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.EnterTaskLocationService.ViewModels;
using IxleZo.Services.EnterTaskLocationService.Views;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using System.Threading.Tasks;

namespace IxleZo.Services.EnterTaskLocationService
{
    class EnterTaskPoint : IEnterTaskPoint
    {
        private readonly ILocalizationService _ls;
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Set only through Init, not the constructor; EnterTaskLocation calls GetWindow on it, so
        /// it must be assigned first.
        /// </summary>
        private IWindowOwner _windowOwner;

        public EnterTaskPoint(ILocalizationService ls, ICurrentUserProvider currentUserProvider)
        {
            _ls = ls;
            _currentUserProvider = currentUserProvider;
        }

        public void Init(IWindowOwner windowOwner)
        {
            _windowOwner = windowOwner;
        }

        public async Task<MapPoint?> EnterTaskLocation(MapPoint? point, string title)
        {
            var viewModel = new EnterTaskLocationVM(title, _ls, _currentUserProvider);
            EnterTaskLocationV dialog = new()
            {
                DataContext = viewModel
            };
            
            // A supplied point is shown as it is, keeping its own title; the fallback points below
            // take the dialog title instead.
            if (point != null)
            {
                viewModel.TaskPoint = point.Value;
            }
            else
            {
                var user = _currentUserProvider.GetCurrentUser();

                if (user.MapExtent.Length > 0)
                {
                    // The first two extent entries are used as X and Y of the starting point.
                    viewModel.TaskPoint = new MapPoint(user.MapExtent[0], user.MapExtent[1], title);
                }
                else
                {
                    viewModel.TaskPoint = new MapPoint();
                }
            }

            // The dialog result is false when the user does not confirm, which falls through to
            // the default return at the end.
            var result = await dialog.ShowDialog<bool>(_windowOwner.GetWindow());
            if(result)//если выбрали значеие
            {
                var mapPoint = viewModel.TaskPoint;
                // With a null point, point?.X is null and never equals a number, so any confirmed
                // position counts as changed and is returned.
                if (mapPoint.X == point?.X && mapPoint.Y == point?.Y) return default(MapPoint);//возвращаем точку только в случае, если поменялось её значение
                // The point is rebuilt so that it carries the dialog title, whatever title the
                // view model's point had.
                return new MapPoint(viewModel.TaskPoint.X, viewModel.TaskPoint.Y, title);
            }
            
            return default(MapPoint);
        }

        public bool EnterTaskLocation()
        {
            return false;
        }
    }
}
