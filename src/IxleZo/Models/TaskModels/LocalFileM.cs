/*
 * Wraps a locally attached task file for binding: the constructor hands the stream to the File
 * setter, which builds a 95-pixel-high preview bitmap before storing the stream and notifying
 * listeners. Photos are decoded from the stream itself, and other types load a bundled image named
 * after their file type.
 */
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.IO;

namespace IxleZo.Models.TaskModels
{
  using Avalonia.Platform;

  public class LocalFileM : ViewModelBase
  {
    private bool _isMainPhoto;
    private string _filePath;
    private readonly FileType _fileType;
    private string _stickerName;

    private Bitmap _fileIcon;
    private Stream _file;

    public LocalFileM(string file_path, Stream stream, FileType file_type, FileEntry? fileEntry = null)
    {
      _filePath = file_path;
      _fileType = file_type;
      FileEntry = fileEntry;

      File = stream;
    }

    public bool IsMainPhoto
    {
      get => _isMainPhoto;
      set => this.RaiseAndSetIfChanged(ref _isMainPhoto, value);
    }
    public string FilePath
    {
      get => _filePath;
      set => this.RaiseAndSetIfChanged(ref _filePath, value);
    }
    public FileType Type => _fileType;

    public string FileName => Path.GetFileName(_filePath);
    public FileEntry? FileEntry { get; private set; }

    public string StickerName
    {
      get => _stickerName;
      set => this.RaiseAndSetIfChanged(ref _stickerName, value);
    }

    public Stream File
    {
      get => _file;
      set
      {
        if (value != null)
        {
          if (_fileType == FileType.photo)
          {
            // If decoding fails, the error is swallowed, FileIcon keeps its previous bitmap and
            // the stream stays open. On success the stream is closed before it is stored.
            try
            {
              FileIcon = Bitmap.DecodeToHeight(value, 95, 
BitmapInterpolationMode.MediumQuality);
              value.Close();
            }
            catch
            {
            }
          }
          else
          {
            // The path uses the enum name, so each non-photo FileType needs a matching png under
            // Assets.
            using var asset = AssetLoader.Open(new Uri($"avares://IxleZo/Assets/{Type}.png"));
            _fileIcon = Bitmap.DecodeToHeight(asset, 95, 
BitmapInterpolationMode.MediumQuality);
            asset.Close();
          }
        }
        else
          _fileIcon = null;

        _ = this.RaiseAndSetIfChanged(ref _file, value);
        // FileIcon's own setter raises nothing, so the change is announced here.
        this.RaisePropertyChanged(nameof(FileIcon));
      }
    }

    public Bitmap FileIcon
    {
      get => _fileIcon;
      set => _fileIcon = value;
    }
  }
}
