/*
 * Builds the model for a server file entry, choosing the concrete class from the entry's FileType.
 * Photo entries also receive a logger taken from the service provider and the configuration
 * provider given to the constructor. Video entries get their own model. Audio, Other and any
 * remaining type fall back to DefaultFileM, which is passed the type explicitly. Every model
 * receives the entry, the task, the file groups and a wrapper from
 * FileInfoTools.GetFileInfoWrapper.
 */
using System;
using System.Collections.Generic;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileInfoService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace IxleZo.Models.TaskModels;
internal class FileMFabric : IFileMFabric
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICerebellumConfigurationProvider _cerebellumConfigurationProvider;

    public FileMFabric(IServiceProvider serviceProvider, ICerebellumConfigurationProvider cerebellumConfigurationProvider)
    {
        _serviceProvider = serviceProvider;
        _cerebellumConfigurationProvider = cerebellumConfigurationProvider;
    }
    public IFileM CreateFileM(FileEntry fileEntry, IEnumerable<FileGroupM> fileGroups, ITaskM task)
    {
        // GetService returns null when no logger is registered, so PhotoFileM can receive a null
        // logger rather than an exception.
        return fileEntry.FileType switch
        {
            FileType.Photo => new PhotoFileM(fileEntry, task, _serviceProvider.GetService<ILogger<PhotoFileM>>(), fileGroups, FileInfoTools.GetFileInfoWrapper(),_cerebellumConfigurationProvider),
            FileType.Audio => new DefaultFileM(fileEntry, task,fileEntry.FileType, fileGroups, FileInfoTools.GetFileInfoWrapper()),
            FileType.Video =>new VideoFileM(fileEntry, task,fileGroups,FileInfoTools.GetFileInfoWrapper()),
            FileType.Other => new DefaultFileM(fileEntry, task, fileEntry.FileType, fileGroups, FileInfoTools.GetFileInfoWrapper()),
            _ => new DefaultFileM(fileEntry, task, fileEntry.FileType, fileGroups, FileInfoTools.GetFileInfoWrapper())
        };
    }
}
