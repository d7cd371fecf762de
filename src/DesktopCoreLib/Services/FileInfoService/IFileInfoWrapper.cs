/*
 * Puts file metadata and operations behind an interface: existence, names, length, a settable
 * read-only flag, refresh and delete.
 */
namespace DesktopCoreLib.Services.FileInfoService
{
    public interface IFileInfoWrapper
    {
        void CreateFileInfo(string filePath);
        bool FileExist { get; }
        string FullName { get; }
        bool IsReadOnly { get; set; }
        string Name { get; }
        long Length { get; }

        void Refresh();
        void Delete();
    }
}
