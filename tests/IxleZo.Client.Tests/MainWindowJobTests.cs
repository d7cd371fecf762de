using Avalonia.Headless.XUnit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Controls.ChangeCluster.Views;
using IxleZo.Controls.ChangeCluster.VM;
using IxleZo.Controls.UserAvatar.ViewModels;
using IxleZo.Services.ChangeClusterServices;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ViewsService;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// Jobs of the main window's own markup and of its menus: the menu items as the window binds
/// them, the user's corner, the filter's template box, deleting a task, changing the cluster.
/// </summary>
public class MainWindowJobTests
{
    private static MenuItem OpenSubMenu(ItemsControl parent, string header)
    {
        var item = parent.GetLogicalChildren().OfType<MenuItem>().First(w => w.Header as string == header);
        item.IsSubMenuOpen = true;
        Dispatcher.UIThread.RunJobs();
        return item;
    }

    [AvaloniaFact]
    public async Task Service_objects_menu_lists_the_layers_each_opening_its_objects()
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var ls = TestApp.Get<ILocalizationService>();
        var map = OpenSubMenu(window.FindControl<Menu>("MainMenu")!, ls["Map"]);
        var serviceObjects = OpenSubMenu(map, ls["ServiceObjects"]);

        var layerItem = (MenuItem)serviceObjects.ContainerFromIndex(0)!;

        Assert.Same(vm.ServiceObjectsLayers[0], layerItem.CommandParameter);
        Assert.Equal(vm.ServiceObjectsLayers[0].Title, layerItem.Header);
        Assert.Same(vm.ServiceObjectsOpenCmd, layerItem.Command);
    }

    [AvaloniaFact]
    public async Task Ticking_the_template_box_lists_the_templates_without_apply()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        try
        {
            vm.MainFilterVM.IsTemplate = true;
            await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Count > 0 && vm.TasksVM.Tasks.All(w => w.GetModel().IsTemplate));
        }
        finally
        {
            vm.MainFilterVM.IsTemplate = false;
            await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Any(w => !w.GetModel().IsTemplate));
        }
    }

    [AvaloniaFact]
    public async Task Avatar_set_shows_in_the_users_corner_and_delete_brings_the_initials_back()
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var corner = window.FindControl<Button>("UserButton")!;
        var initials = corner.GetVisualDescendants().OfType<TextBlock>().First();
        var picture = corner.GetVisualDescendants().OfType<Image>().First();
        var user = TestApp.Get<ICurrentUserProvider>().GetCurrentUser();
        var cache = TestApp.Get<ITaskFileCacheService>().AvatarFileCacheFolder;
        var userInitials = initials.Text;
        Assert.False(string.IsNullOrEmpty(userInitials));
        Assert.Equal(vm.UserAvatarVM.Initial, userInitials);

        // Set: the picture uploaded and named the user's avatar, as the avatar command does after
        // the file dialog; the user's corner loads it.
        var file = Path.Combine(TestApp.Home, "avatar.png");
        new WriteableBitmap(new PixelSize(8, 8), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul).Save(file);
        var name = await TestApp.Get<IFilesLoaderService>().UploadFiles(new LocalFileModel { FileInfo = new FileInfo(file) });
        user.AvatarUpdateDate = (await TestApp.Get<IUsersService>().EditUser(user.Id, new UserEdit { AvatarFileName = name })).AvatarUpdateDate;
        await vm.UserAvatarVM.Load(user, cache);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(picture.Source);

        // Delete: through the command, answering its question and its message.
        var avatar = ActivatorUtilities.CreateInstance<UserAvatarVM>(new Desktop(window));
        await avatar.Load(user, cache);
        TestApp.AnswerNextDialog(TestApp.Get<ILocalizationService>()["Yes"]);
        avatar.DeleteAvatarCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => avatar.UserAvatar == null);
        Assert.Equal(userInitials, avatar.Initial);
        Assert.Null(user.AvatarUpdateDate);
    }

    [AvaloniaFact]
    public async Task Delete_task_removes_the_selected_task_from_the_server_and_the_list()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var tasks = TestApp.Get<ITasksServiceV2>();
        var existing = await tasks.GetTask(vm.TasksVM.Tasks[0].Id);
        var id = (await tasks.AddTask(new TaskCreate { Title = "To delete", WorkTypeId = existing.WorkTypeId, PriorityId = existing.PriorityId,
            StatusId = existing.StatusId, AssignedOrganizationId = existing.AssignedOrganizationId })).Id;
        vm.MainFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Any(w => w.Id == id));
        vm.TasksVM.SelectedTaskModel = vm.TasksVM.Tasks.First(w => w.Id == id);
        await TestApp.WaitUntil(() => vm.TasksVM.SelectedTask?.Task.Id == id);

        TestApp.AnswerNextDialog(TestApp.Get<ILocalizationService>()["Yes"]);
        vm.TasksVM.DeleteTaskCmd.Execute().Subscribe();

        await TestApp.WaitUntil(() => vm.TasksVM.Tasks.All(w => w.Id != id));
        var left = await tasks.GetTasks(new TaskListRequest(0, 1000));
        Assert.DoesNotContain(left.List, w => w.Id == id);
    }

    [AvaloniaFact]
    public async Task Change_cluster_switches_the_requests_to_the_chosen_cluster()
    {
        var window = await TestApp.MainWindow();
        var clusters = ActivatorUtilities.CreateInstance<ChangeClusterServices>(new Desktop(window));
        var handler = TestApp.Get<ICurrentUserProvider>().GetRequestHandler();
        var before = clusters.Cluster!;
        var other = TestApp.Get<ICurrentUserProvider>().GetCurrentUser().AvailableClusters.First(w => w.Id != before.Id);
        IDisposable? opened = null;
        opened = Window.WindowOpenedEvent.AddClassHandler(typeof(ChangeClusterV), (sender, _) =>
        {
            opened!.Dispose();
            var dialog = (ChangeClusterV)sender!;
            var dialogVm = (ChangeClusterVM)dialog.DataContext!;
            Dispatcher.UIThread.Post(() =>
            {
                dialogVm.SelectCluster = dialogVm.Clusters.First(w => w.Id == other.Id);
                dialogVm.ApplyCmd.Execute(dialog);
            });
        });

        Assert.True(await clusters.ChangeCluster());

        Assert.Equal(other.Id, clusters.Cluster!.Id);
        Assert.Equal(other.Id, handler.GetCurrentClusterId());
        handler.SetCurrentClusterId(before.Id);
        clusters.SetLoadCluster();
    }
}
