/*
 * Pairs a display title with a file type as a fixed choice item; both values are set once in the
 * constructor and exposed read-only.
 */
using DesktopCoreLib.Models.Files;
namespace IxleZo.Models.TaskModels;
internal class FileTypeM : ViewModels.ViewModelBase
{
    private readonly string _title;
    private readonly CerebellumRestLib.Models.Enums.FileType _fileType;

    public FileTypeM(string title, CerebellumRestLib.Models.Enums.FileType fileType)
    {
        _title = title;
        _fileType = fileType;
    }

    public string Title => _title;

    public CerebellumRestLib.Models.Enums.FileType FileType => _fileType;
}
