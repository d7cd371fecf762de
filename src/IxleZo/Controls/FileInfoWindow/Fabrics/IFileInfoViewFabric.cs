using IxleZo.Controls.FileInfoWindow.Views;

namespace IxleZo.Controls.FileInfoWindow.Fabrics
{
    /// <summary>
    /// Фабрика для создания представления информации о файле
    /// </summary>
    internal interface IFileInfoViewFabric
    {
        FileInfoV GetFileInfoView();
    }
}
