/*
 * Factory that creates an IFileInfoWrapper for a given file path.
 */
namespace DesktopCoreLib.Services.FileInfoService
{
    public interface IFileInfoFabric
    {
        IFileInfoWrapper Create(string filePath);
    }
}
