/*
 * Disposable contract for drawing and editing geometry custom fields on a map. Init attaches it to
 * an IMapControl. Paint, replace and remove calls manage the drawn geometries, and settable
 * callbacks report edits, creations and clicks.
 */
using IxleZo.ViewModels;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.LayersDataDefaultFilterService.Models;
using IxleZo.Services.MapControlWrapper;
using MapsuiLayerEdit;
using System.Collections.Generic;
using IxleZo.Services.MapServices;
using System;
using Mapsui.Nts;

namespace IxleZo.ViewModels.CustomFields.Interfaces;

internal interface ICustomFieldsMapControl : IDisposable
{
	void Init(IMapControl mapControl);
	/// <summary>
	/// The edit and create callbacks pass an id together with the GeometryFeature, while MapClicked
	/// passes only the feature.
	/// </summary>
	Action<(int iD, GeometryFeature feature)> EditedGeom { get; set; }
	Action<(int iD, GeometryFeature feature)> CreatedGeom { get; set; }
	Action<GeometryFeature> MapClicked { get; set; }
	/// <summary>
	/// fieldValue defaults to null, so the cursor can change without naming a target field.
	/// </summary>
	void ChangeCursor(EMapActionMode cursor, GeometryCustomFieldValueM fieldValue = null);
	void PaintCustomFieldsInMap(IEnumerable<GeometryCustomFieldValueM> geometryes);
	void ReplaceCustomFieldInMap(GeometryCustomFieldValueM geometryValueM);
	bool CheckHasGeometry(GeometryCustomFieldValueM geometryValueM);
	void RemoveGeometry(GeometryCustomFieldValueM fieldValue);
}
