using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Controls.FoundLayerObjectsMap.ViewModels
{
    internal static class SearchObjectInMapExtensions
    {
        /// <summary>
        /// Takes the objects a layer table showed on the map (by id) out of the found-objects
        /// panel; a layer left with none goes from the panel.
        /// </summary>
        public static void RemoveSelectedInMapUI(this SearchObjectInMap searchObjectInMap, Dictionary<int, string> objectsOnMap)
        {
            foreach (var container in searchObjectInMap.FoundObjectsOnMap.ToList())
            {
                container.Objects = container.Objects.Where(w => w.Gid is not int id || !objectsOnMap.ContainsKey(id)).ToList();
                if (!container.Objects.Any())
                    searchObjectInMap.FoundObjectsOnMap.Remove(container);
            }
        }
    }
}
