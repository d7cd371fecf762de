using IxleZo.Controls.FileInfoWindow.Views;

namespace IxleZo.Controls.FileInfoWindow.Fabrics
{
    /// <summary>
    /// Фабрика для создания представления информации о файле
    /// </summary>
    internal class FileInfoViewFabric : IFileInfoViewFabric
    {
        /// <summary>
        /// Returns a new view on every call, so windows never share one instance.
        /// </summary>
        public FileInfoV GetFileInfoView() => new FileInfoV();
    }
}
