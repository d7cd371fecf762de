/*
 * Contract that runs creation of a task or a template for an owner window and reports the outcome
 * as a bool. The callback, organisation id, parent task and task to copy are optional and default
 * to null.
 */
using IxleZo.Services.WindowOwner;
using System;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Services.TaskCreationFabric
{
	interface ITaskCreationWindowFabric
	{
		Task<bool> CreateTask(bool isTemplate, IWindowOwner windowOwner, Action<int> createTask = null, int? createdOrgId = null, TaskUnit parentTask = null, TaskUnit copyTask = null);
	}
}
