/*
 * Serves the application's reference data: priorities, work types, stages, custom fields,
 * organizations, department users, stadiums, groups, tags, clusters, contracts, roles and current
 * user info. Every getter is synchronous. Reload and ReloadClusters are the only members that
 * return Task.
 */
using System.Collections.Generic;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using DesktopCoreLib.Models.TaskModels;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.AppDictionariesService
{   
    public interface IAppDictionariesService
    {                       
        IEnumerable<PriorityM> GetPriorities();

        IEnumerable<WorkTypeM> GetWorkTypes();
        IEnumerable<WorkTypeM> GetWorkTypesAll();

        IEnumerable<StageM> GetStages();

        IEnumerable<CustomFieldM> GetCustomFields();
        IEnumerable<CustomFieldM> GetFieldsAll(); 

        IEnumerable<Organization> GetOrganisations();
        IEnumerable<OrgM> GetOrganisationModels();

        /// <summary>
        /// With no argument, departmentId is passed as null.
        /// </summary>
        IEnumerable<DepUser> GetDepUsers(int? departmentId = null);

        IEnumerable<StadiumM> GetStadiums();

        IEnumerable<WorkTypeGroup> GetWorkTypeGroups();

        IEnumerable<FileGroupM> GetFileGroups();

        IEnumerable<Tag> GetUserTags();

        IEnumerable<Cluster> GetClusters();

        IEnumerable<Contract> GetContracts();      

        IEnumerable<UserRoleInfo> GetUserRoles();
        CurrentUserInfo GetCurrentUserInfo();       

        /// <summary>
        /// Returns a Task, so awaiting it is the only signal this contract offers that the refresh
        /// has finished.
        /// </summary>
        Task Reload();
        Task ReloadClusters();
    }
}
