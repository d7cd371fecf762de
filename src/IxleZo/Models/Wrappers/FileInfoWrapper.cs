/*
 * Wraps a FileInfo behind an interface. CreateFileInfo must be called before any other member,
 * because all of them read the field it sets. Length reports zero for a missing file instead of
 * throwing, and Refresh reloads cached file state.
 */
namespace IxleZo.Models.Wrappers;

internal class FileInfoWrapper : IFileInfoWrapper
{
    private FileInfo _fileInfo;

    public bool FileExist
    {
        get => _fileInfo.Exists;
    }

    public bool IsReadOnly
    {
        get => _fileInfo.IsReadOnly;
        set => _fileInfo.IsReadOnly = value;
    }

    public string Name
    {
        get => _fileInfo.Name;
    }

    public string FullName
    {
        get => _fileInfo.FullName;
    }

    public long Length
    {
        get => _fileInfo.Exists ? _fileInfo.Length : 0;
    }

    public void CreateFileInfo(string filePath)
    {
        _fileInfo = new FileInfo(filePath);
    }

    public void Delete()
    {
        _fileInfo.Delete();
    }

    public void Refresh()
    {
        _fileInfo.Refresh();
    }
}
