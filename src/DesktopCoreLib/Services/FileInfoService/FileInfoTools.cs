/*
 * Static helpers that return FileInfoWrapper instances. The parameterless overload returns one
 * with no FileInfo yet, so CreateFileInfo must be called before any member is read.
 */
namespace DesktopCoreLib.Services.FileInfoService
{
    public class FileInfoTools
    {
        public static IFileInfoWrapper GetFileInfoWrapper()
        {
            return new FileInfoWrapper();
        }

        public static IFileInfoWrapper GetFileInfoWrapper(string fileName)
        {
            FileInfoWrapper fileInfoWrapper = new FileInfoWrapper();
            fileInfoWrapper.CreateFileInfo(fileName);
            return fileInfoWrapper;
        }
    }
}
