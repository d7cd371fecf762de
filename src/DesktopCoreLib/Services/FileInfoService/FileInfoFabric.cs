/*
 * Builds an IFileInfoWrapper for a path by creating a FileInfoWrapper and pointing it at that path
 * before returning it.
 */
namespace DesktopCoreLib.Services.FileInfoService
{
    public class FileInfoFabric : IFileInfoFabric
    {
        public IFileInfoWrapper Create(string filePath)
        {
            FileInfoWrapper fileInfoWrapper = new FileInfoWrapper();
            fileInfoWrapper.CreateFileInfo(filePath);
            return fileInfoWrapper;
        }
    }
}
