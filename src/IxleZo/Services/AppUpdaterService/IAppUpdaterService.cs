using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Results;
using System;
using System.Threading.Tasks;

namespace IxleZo.Services.AppUpdaterService
{
    /// <summary>
    /// Сервис по автообновлению приложения
    /// </summary>
    internal interface IAppUpdaterService
    {
        /// <summary>
        /// Проверяет нужно ли обновить версию
        /// </summary>
        Task<VersionInfo> CheckVersion(Version currVersion);

        /// <summary>
        /// Скачать архив последней версии
        /// </summary>
        /// <param name="version">Новая версия</param>
        /// <param name="progress">Скачивание процесса обновления</param>
        Task<string> DownloadUpdatePackage(Version version, IProgress<double>? progress = null);

        /// <summary>
        /// Распаковать tar архив
        /// </summary>
        /// <param name="path">Путь к архиву</param>
        string UnPackTarArchive(string path);

        /// <summary>
        /// Запустить обновленное приложение
        /// </summary>
        /// <param name="path">Путь к Scripts, там лежит updateScript</param>
        void RunUpdate(string path, VersionInfo version);
    }
}
