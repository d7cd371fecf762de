/*
 * Holds a file attached locally to a custom field: its stream, display name, local path, remote
 * name, type, group and upload flag. Each setter hands its field and the new value to the base
 * class OnPropertyChanged helper. The guid is fixed at construction and is read-only.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using CerebellumRestLib.Models.Enums;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
namespace IxleZo.Models.TaskModels;
public class LocalCustomFieldFileM : ViewModelBase, IFileM
{
    private readonly string _guid;
    private Stream _file;
    private string _name;
    private string _remoteFileName;
    private string _filePath;
    private FileType _type;
    private bool _uploaded;
    private FileGroupM _group;

    /// <summary>
    /// The guid cannot be changed later, so it is the stable way to tell this file apart from
    /// others.
    /// </summary>
    public LocalCustomFieldFileM(string guid)
    {
        _guid = guid;
    }

    public Stream File
    {
        get { return _file; }
        set { OnPropertyChanged(ref _file, value, () => File); }
    }

    public string RemoteFileName
    {
        get { return _remoteFileName; }
        set { OnPropertyChanged(ref _remoteFileName, value, () => RemoteFileName); }
    }

    public string Name
    {
        get { return _name; }
        set { OnPropertyChanged(ref _name, value, () => Name); }
    }

    public string FilePath
    {
        get { return _filePath; }
        set { OnPropertyChanged(ref _filePath, value, () => FilePath); }
    }

    public FileType Type
    {
        get { return _type; }
        set { OnPropertyChanged(ref _type, value, () => Type); }
    }
    public FileGroupM Group
    {
        get { return _group; }
        set
        {
            OnPropertyChanged(ref _group, value, () => Group);
            // StickerName has no field of its own and is read from Group, so without this second
            // notification anything bound to StickerName would keep showing the old group's name.
            OnPropertyChanged(() => StickerName);
        }

    }
    /// <summary>
    /// Null whenever no group has been assigned.
    /// </summary>
    public string StickerName => Group?.Name;

    public string Guid => _guid;

    public bool Uploaded
    {
        get { return _uploaded; }
        set { OnPropertyChanged(ref _uploaded, value, () => Uploaded); }
    }
}
