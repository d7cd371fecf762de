/*
 * Holds the selected cluster in memory. Cluster is null until SetCluster is first called.
 */
using CerebellumRestLib.Models.JSON.Entities;


namespace DesktopCoreLib.Services.SelectedCluster
{
    public class SelectedCluster : ISelectedCluster, ISetCluster
    {
        private Cluster _selectedCluster;

        public Cluster Cluster => _selectedCluster;


        public void SetCluster(Cluster cluster)
        {
            _selectedCluster = cluster;
        }
    }
}
