/*
 * Wraps an Avalonia Mapsui MapControl for a single task. It holds the task point, can move to a
 * point, and adds layers, photo points and video tracks. It switches the map action cursor and
 * raises events when a point is selected or tapped or a file id is selected.
 */
using System;
using Avalonia.Controls;
using IxleZo.Models.TaskModels.Map;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;
using IxleZo.Models.TaskModels;

namespace IxleZo.Services.MapControlWrapper
{
	interface IMapControl
	{
        MapControl MapControl { get; }
		MapPoint? GetMapPoint();
        double[] GetMapExtent();
        bool HasChange { get; }

        /// <summary>
        /// Selection and tap events pass a MapPoint, while the file event passes only an integer
        /// id.
        /// </summary>
        event Action<MapPoint> SelectedPointEvent;
		event Action<MapPoint> TappedPointEvent;
        event Action<int> SelectedFileEvent;

        /// <summary>
        /// The starting point is nullable, so the map can open with no task point set.
        /// </summary>
        void Init(MapPoint? mapPoint);
		void SetMapPoint(MapPoint taskPoint);
		void MoveToPoint(MapPoint taskPoint);

		void SetPhotoPointInMap(PhotoFileM photo, bool mapRepaint = false);
        void SetVideoTrackInMap(FileM video, bool mapRepaint = false);

        void AddLayer(ILayer layer);
		void Dispose();
        void ChangeCursor(EMapActionMode cursor);
        void RaiseTaskPointChange();

        EMapActionMode CurrentCursor { get; }
    }
}
