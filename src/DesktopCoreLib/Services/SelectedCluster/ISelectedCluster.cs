using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Services.SelectedCluster
{
    /// <summary>
    /// Даёт доступ к выбранному в данный момент кластеру.
    /// </summary>
    public interface ISelectedCluster
    {
        Cluster Cluster { get; }
    }

    /// <summary>
    /// Позволяет установить текущий выбранный кластер.
    /// </summary>
    public interface ISetCluster
    {
        /// <summary>
        /// Setting is split from reading so consumers of ISelectedCluster can see the cluster
        /// without changing it.
        /// </summary>
        void SetCluster(Cluster cluster);
    }
}
