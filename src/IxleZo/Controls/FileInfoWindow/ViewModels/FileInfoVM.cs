using CerebellumRestLib.Models.Enums;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ClipboardService;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.ProcessService;
using MsBox.Avalonia.ViewModels.Commands;
using System;
using System.Windows.Input;

namespace IxleZo.Controls.FileInfoWindow.ViewModels
{
    /// <summary>
    /// Вью модель для просмотра информации о файле в отдельном окне
    /// </summary>
    internal class FileInfoVM : ViewModelBase
    {
        #region - Fields -

        private readonly FileM _fileM;
        private readonly IClipboardService _clipboardService;
        private readonly IProcessService _processService;
        private ICommand? _copyToBufferCmd;
        private ICommand? _openUrlCmd;

        #endregion


        #region - Ctor -

        /// <summary>
        /// uri is used as a prefix with no separator added, so it must end with "/". For example,
        /// the prefix plus type Audio and name "a.mp3" gives "{uri}department_files/sounds/a.mp3".
        /// </summary>
        public FileInfoVM(FileM fileM, string uri, IClipboardService clipboardService, IProcessService processService)
        {
            _fileM = fileM;
            _clipboardService = clipboardService;
            _processService = processService;

            // Mutates the passed FileM by setting its Url, so the caller's object carries the link
            // once this view model exists.
            GetFullWebURL(uri);
        }

        #endregion


        #region - Public properties -

        /// <summary>
        /// Информация о файле
        /// </summary>
        public FileM FileInfo => _fileM;


        #region - Commands -

        /// <summary>
        /// Скопировать обьект в буфер
        /// </summary>
        public ICommand CopyToBufferCmd => _copyToBufferCmd ??= new RelayCommand(CopyToBuffer);

        /// <summary>
        /// Открыть в браузере ссылку на файл
        /// </summary>
        public ICommand OpenUrlCmd => _openUrlCmd ??= new RelayCommand(OpenUrl);

        #endregion


        #endregion


        #region - Private helpers -

        /// <summary>
        /// Скопировать обьект в буфер
        /// </summary>
        private void CopyToBuffer(object obj)
        {
            // The command parameter must be non-null, because ToString is called on it directly.
            // Blank text is ignored so the clipboard keeps its previous contents.
            string? value = obj.ToString();

            if (!string.IsNullOrWhiteSpace(value))
            {
                _clipboardService.SetText(value);
            }
        }

        /// <summary>
        /// Открыть в браузере ссылку на файл
        /// </summary>
        private void OpenUrl(object obj)
        {
            string? url = obj.ToString();

            // A blank link is never passed to the process service, so nothing is launched for a
            // file without a URL.
            if (!string.IsNullOrWhiteSpace(url))
            {
                _processService.Start(url);
            }
        }

        /// <summary>
        /// Сформировать полный web путь к файлу
        /// </summary>
        private void GetFullWebURL(string uri)
        {
            // Сформировать полный web путь к файлу
            _fileM.Url = $"{uri}department_files/{GetPathFromType()}/{_fileM.RemoteFileName}";
        }

        /// <summary>
        /// Получить путь к папке из типа файла
        /// </summary>
        private string GetPathFromType()
        {
            // Both Undefined and any unlisted type map to "photos", so a new FileType value
            // silently lands in the photo folder until a case is added here.
            switch (_fileM.Type)
            {
                case FileType.Undefined:
                    return "photos";
                case FileType.DifFile:
                    return "dif_files";
                case FileType.Audio:
                    return "sounds";
                case FileType.Video:
                    return "video";
                default:
                    return "photos";
            }
        }

        #endregion
    }
}
