/*
 * Declares read access to the app's reference lists, each returned synchronously as a nullable
 * sequence, so callers must handle null, plus an asynchronous Reload.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.WS.Models;
using IxleZo.Models.TaskModels;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Services.DictionariesService
{
    internal interface IAppDictionariesService
    {
        IEnumerable<PriorityM>? GetPriorities();

        IEnumerable<WorkTypeM>? GetWorkTypes();

        IEnumerable<StageM>? GetStages();

        IEnumerable<CustomFieldM>? GetCustomFields();

        /// <summary>
        /// Organisations come in two forms: Organization entities here and OrgM models below.
        /// </summary>
        IEnumerable<Organization>? GetOrganisations();
        IEnumerable<OrgM>? GetOrganisationModels();

        /// <summary>
        /// The department id is optional and defaults to null.
        /// </summary>
        IEnumerable<DepUser>? GetDepUsers(int? departmentId = null);

        IEnumerable<StadiumM>? GetStadiums();

        IEnumerable<WorkTypeGroup>? GetWorkTypeGroups();
        IEnumerable<FileGroupM>? GetFileGroups();

        IEnumerable<Tag>? GetUserTags();

        IEnumerable<Cluster>? GetClusters();

        IEnumerable<Contract>? GetContracts();

        /// <summary>
        /// The only asynchronous member; the getters above return sequences without awaiting.
        /// </summary>
        Task Reload();
    }
}
