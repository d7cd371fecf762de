using System;


namespace IxleZo.Services.MapSurfer
{

    /// <summary>
    ///     Аргументы для события <see cref="MapSurferLayersProvider.LayerChecked" />
    /// </summary>
    internal class LayerCheckedEventArgs : EventArgs
    {
        public IxleZo.Services.MapSurfer.Models.RestLayer Layer { get; set; }

        /// <summary>
        /// The new ticked state, the same as Layer.IsChecked when the event is raised.
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
