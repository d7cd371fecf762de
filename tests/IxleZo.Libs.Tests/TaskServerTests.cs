using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.Comments;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.CommentsVMServices;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IxleZo.Libs.Tests;

/// <summary>
/// The core library's services wired to the task-server stand-in the way the client's App.cs
/// registers them.
/// </summary>
public class TaskServerTests
{
    private readonly string _dataPath = Directory.CreateTempSubdirectory("libs-data-").FullName;
    private readonly ServiceProvider _provider;

    public TaskServerTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddTransient(_ => new HttpClient());
        services.AddSingleton<CerebellumRestLib.IRequestHandler, CerebellumRestLib.RequestHandler>();
        services.AddSingleton<ICurrentUserProvider>(p => new CurrentUserProvider(p.GetService<CerebellumRestLib.IRequestHandler>(), null));
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        services.AddSingleton<IAttachmentsService, AttachmentsService>();
        services.AddSingleton<IDictionariesService, DictionariesService>();
        services.AddSingleton<IUsersService, UsersService>();
        services.AddSingleton<IOrganizationsService, OrganizationsService>();
        services.AddSingleton<IClustersService, ClustersService>();
        services.AddSingleton<IContractsService, ContractsService>();
        services.AddSingleton<ITasksServiceV2, TasksServiceV2>();
        services.AddSingleton<ITaskFileCacheService>(p => new TaskFileCacheService(p, _dataPath));
        services.AddSingleton<IAppDictionariesService, AppDictionariesService>();
        services.AddSingleton<ICerebellumConfigurationProvider, CerebellumConfigurationProvider>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<ICommentsVMServices, CommentsVMServices>();
        services.AddSingleton<IFileMFabric, FileFabric>();
        _provider = services.BuildServiceProvider();
    }

    private T Get<T>() => _provider.GetRequiredService<T>();

    private sealed class FileFabric : IFileMFabric
    {
        public IFileM CreateFileM(FileEntry fileEntry, IEnumerable<FileGroupM> fileGroups, ITaskM task) => new FileM { RemoteFileName = fileEntry.FileName, Name = fileEntry.Name };
    }

    private sealed class FileM : IFileM
    {
        public string FilePath { get; set; }
        public Stream File { get; set; }
        public FileType Type => FileType.Image;
        public string RemoteFileName { get; init; }
        public string Name { get; init; }
        public FileGroupM Group { get; set; }
        public string StickerName => null;
    }

    private sealed class TaskM(double? lat, double? lon) : ITaskM
    {
        public int Id => 1;
        public ParentTask ParentTask { get; set; }
        public TaskUnit GetModel() => null;
        public int IdWorkType => 1;
        public int? NumMainPhoto => null;
        public double? Longitude => lon;
        public double? Latitude => lat;
        public bool HasGeolocation => lat.HasValue && lon.HasValue;
    }

    [Fact]
    public async Task Dictionaries_load_and_reload_the_users_when_the_server_reports_a_change()
    {
        var dictionaries = Get<IAppDictionariesService>();
        await dictionaries.Reload();

        Assert.NotEmpty(dictionaries.GetOrganisations());
        Assert.NotEmpty(dictionaries.GetStages());
        var user = dictionaries.GetDepUsers().First(u => u.Id != Get<ICurrentUserProvider>().GetCurrentUser().Id);

        await Get<IUsersService>().EditUser(user.Id, new UserEdit { Fio = "Renamed User" });

        for (var i = 0; i < 50 && dictionaries.GetDepUsers().First(u => u.Id == user.Id).Fio != "Renamed User"; i++)
            await Task.Delay(100);
        Assert.Equal("Renamed User", dictionaries.GetDepUsers().First(u => u.Id == user.Id).Fio);
    }

    [Fact]
    public async Task Task_files_are_cached_per_server_and_fetched_once()
    {
        var cache = Get<ITaskFileCacheService>();
        var server = Get<ICurrentUserProvider>().GetCurrentUser().Uri;
        var folder = Path.Combine(_dataPath, "filecache", $"{server.Host}_{server.Port}", "tasks");

        Assert.Equal(Path.Combine(folder, "12", "34", "photo.jpg"), cache.CalcTaskFilePath(new TaskFileInfoM { SystemName = "12_34_photo.jpg" }));
        Assert.Throws<ArgumentException>(() => cache.CalcTaskFilePath(new TaskFileInfoM { SystemName = ".._.._x.jpg" }));

        var completed = new List<bool>();
        var info = new TaskFileInfoM { Id = 1, SystemName = "seed-photo-1.jpg", FileType = FileType.Image };
        var path = await cache.GetTaskFilePath(info, null, completed.Add);
        Assert.Equal(Path.Combine(folder, "seed-photo-1.jpg"), path);
        Assert.Equal(await new HttpClient().GetByteArrayAsync(new Uri(server, "department_files/photos/seed-photo-1.jpg")), File.ReadAllBytes(path));
        Assert.Equal(path, await cache.GetTaskFilePath(info, null, completed.Add));
        Assert.Equal(new[] { true, true }, completed);
    }

    [Fact]
    public async Task The_cleaner_removes_the_oldest_files_above_the_cache_size()
    {
        var folder = Directory.CreateTempSubdirectory("libs-cache-").FullName;
        var files = new[] { "old.bin", "newer.bin", "newest.bin" }.Select(n => Path.Combine(folder, n)).ToList();
        foreach (var file in files)
        {
            await File.WriteAllBytesAsync(file, new byte[1024 * 1024]);
            await Task.Delay(50);
        }
        var cleaner = new FileCacheCleanerService(NullLogger<FileCacheCleanerService>.Instance, folder);

        cleaner.Start(folder, 2);
        for (var i = 0; i < 50 && File.Exists(files[1]); i++)
            await Task.Delay(100);
        cleaner.Stop(folder);

        // 3 MB against a 2 MB limit: cleaning ends below the limit.
        Assert.Equal(new[] { false, false, true }, files.Select(File.Exists));
    }

    [Fact]
    public async Task Comments_are_built_for_the_task_and_a_comment_file_is_downloaded()
    {
        var comments = Get<ICommentsVMServices>();
        var currentUser = Get<ICurrentUserProvider>().GetCurrentUser().Id;
        var list = new List<CommentM>();

        await comments.LoadComments(list, 1);

        var expected = (await Get<ITasksServiceV2>().GetTaskCommentsList(1, 1, 100)).ToList();
        Assert.NotEmpty(list);
        Assert.Equal(expected.Select(c => c.Id), list.Select(c => c.Id));
        Assert.Equal(expected.Select(c => c.Fio), list.Select(c => c.FIO));
        Assert.All(list, c => Assert.Equal(c.UserId == currentUser, c.CurrentUserComment));

        await Get<ICerebellumConfigurationProvider>().GetCerebellumConfig();
        var entry = new FileEntry { Id = 1, Name = "photo.jpg", FileName = "seed-photo-1.jpg", FileType = FileType.Photo };
        var (file, location) = await comments.DownloadCommentFile(entry, new List<FileGroupM>(), new TaskM(55.75, 37.62));
        using (file.File)
        {
            Assert.Equal(Get<ITaskFileCacheService>().CalcTaskFilePath(new TaskFileInfoM { SystemName = "seed-photo-1.jpg" }), file.FilePath);
            Assert.True(file.File.Length > 0);
        }
        Assert.Equal((55.75, 37.62), (location.Lat, location.Lon));
    }
}
