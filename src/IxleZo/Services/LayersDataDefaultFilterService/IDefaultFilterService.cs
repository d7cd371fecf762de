/*
 * Contract that stores default filter items per layer id. SetDefalutFilter writes a layer's items
 * and GetDefaultFilter reads them back.
 */
using IxleZo.Services.LayersDataDefaultFilterService.Models;
using System.Collections.Generic;

namespace IxleZo.Services.LayersDataDefaultFilterService
{
	internal interface IDefaultFilterService
	{
		void SetDefalutFilter(int layerId, IEnumerable<DefaultFilterItem> defaultFilters);
		public IEnumerable<DefaultFilterItem> GetDefaultFilter(int layerId);
	}
}
