/*
 * Wraps a work type together with its group and two optional icons, one for the normal state and
 * one for done. Id, name, order key and the list of allowed organization ids pass straight through
 * from the entity.
 */
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Entities;
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels;

internal class WorkTypeM
{
    private readonly WorkType _workType;

    public WorkTypeM(WorkType workType, WorkTypeGroup workTypeGroup, Bitmap? image, Bitmap? doneImage)
    {
        _workType = workType;
        Group = workTypeGroup;
        WorkTypeImage = image;
        WorkTypeImageIsDone = doneImage;
    }

    public int Id => _workType.Id;

    /// <summary>
    /// ForAll reflects the entity's default-type flag.
    /// </summary>
    public bool ForAll => _workType.DefaultType;

    public WorkTypeGroup Group { get; }

    public string? TypeName => _workType.Name;

    public Bitmap? WorkTypeImage { get; }

    public Bitmap? WorkTypeImageIsDone { get; }

    public int? OrderKey => _workType.OrderKey;

    public List<int>? AvailableOrganisationIds => _workType.Departments;

    public override string ToString() => Id + " - " + TypeName;

    public WorkType? GetModel() => _workType;
}
