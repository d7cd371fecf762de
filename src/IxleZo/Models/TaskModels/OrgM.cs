/*
 * Wraps an organization for selection lists and throws in the constructor when given null. The
 * name is read through a cast to OrganizationEdit, which throws if the wrapped instance is another
 * type.
 */
using System;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Controls.Combobox;

namespace IxleZo.Models.TaskModels;

internal class OrgM
{
    public OrgM(Organization org)
    {
        Organization = org ?? throw new ArgumentNullException();
    }

    public int Id => Organization.Id;

    [SearchAttribure]
    public string? OrgName => ((OrganizationEdit)Organization)?.Name;

    /// <summary>
    /// Организация
    /// </summary>
    public Organization Organization
    {
        get;
        private set;
    }

    public bool IsPublic => Organization.IsPublic;

    public override string? ToString() => OrgName;
}
