/*
 * Disposable view model contract for the geometry custom field values of a task. Init binds a
 * TaskUnit and a map control, ReloadData replaces the values, and GetGeometryCustomFieldsValue
 * reads them back. HasChange and IsVisible are read-only state flags.
 */
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.LayersDataDefaultFilterService.Models;
using IxleZo.Services.MapControlWrapper;
using CerebellumRestLib.Models.JSON.Entities;
using System;
using System.Collections.Generic;

namespace IxleZo.ViewModels.CustomFields;

internal interface IGeometryCustomFieldsVM : IDisposable
{
	void ReloadData(IEnumerable<GeometryCustomFieldValueM> customFields);
	IEnumerable<GeometryCustomFieldValueM> GetGeometryCustomFieldsValue();
	bool HasChange { get; }
	bool IsVisible { get;  }
	void Init(TaskUnit task, IMapControl mapControl);
}
