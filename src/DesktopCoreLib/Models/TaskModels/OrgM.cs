/*
 * Wraps an Organization entity. The constructor throws on null, so Id and IsPublic can always read
 * the wrapped entity. ToString returns the organization name, which is the property marked for
 * search.
 */
using System;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Attributes;

namespace DesktopCoreLib.Models.TaskModels
{
  public class OrgM
  {
    public OrgM(Organization org)
    {
      if (org == null)
        throw new ArgumentNullException();
      this.Organization = org;
    }

    public int Id => this.Organization.Id;

    [Search]
    public string OrgName => ((OrganizationEdit)this.Organization)?.Name;

    public Organization Organization { get; private set; }

    public bool IsPublic => ((OrganizationEdit)this.Organization).IsPublic;

    public override string ToString() => this.OrgName;
  }
}
