namespace IxleZo.Fabrics.TasksVMFabric
{
    /// <summary>
    /// Registered by App and held by the layer object list; its callers use no member of it.
    /// </summary>
    interface ITasksVMFabric
    {
    }

    class TasksVMFabric : ITasksVMFabric
    {
    }
}
