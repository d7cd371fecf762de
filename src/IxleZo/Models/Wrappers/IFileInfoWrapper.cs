/*
 * Wraps a file's details behind an interface; CreateFileInfo takes the path that the other members
 * describe and act on.
 */
namespace IxleZo.Models.Wrappers
{
    interface IFileInfoWrapper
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
