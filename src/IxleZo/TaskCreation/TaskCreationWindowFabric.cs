using System;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskCreation.Views;
using Microsoft.Extensions.DependencyInjection;

namespace IxleZo.Services.TaskCreationFabric
{
    /// <summary>
    /// Opens the create-task dialog modally over the given owner (schedule templates, file fields).
    /// </summary>
    class TaskCreationWindowFabric : ITaskCreationWindowFabric
    {
        private readonly IServiceProvider _serviceProvider;

        public TaskCreationWindowFabric(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<bool> CreateTask(bool isTemplate, IWindowOwner windowOwner, Action<int> createTask = null, int? createdOrgId = null,
            TaskUnit parentTask = null, TaskUnit copyTask = null)
        {
            var vm = _serviceProvider.GetRequiredService<TaskCreationVM>();
            var view = new TaskCreationV();
            try
            {
                vm.MapVM.Init();
                await vm.Load(isTemplate, view, true, createTask, createdOrgId, parentTask, copyTask);
                view.DataContext = vm;
                await view.ShowDialog(windowOwner.GetWindow());
                return vm.Result;
            }
            finally
            {
                vm.Dispose();
            }
        }
    }
}
