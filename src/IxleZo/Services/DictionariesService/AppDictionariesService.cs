/*
 * Keeps in-memory copies of reference data (priorities, organisations, users, stages, clusters,
 * contracts, tags, work types, custom fields and file groups) pulled from the remote services, and
 * hands them out through getters. Reload refreshes every cache one after another, and some steps
 * read caches filled earlier: work types read the organisation list, and file groups look up work
 * types. The getters do no loading of their own and return whatever the last Reload stored. During
 * Reload the current user's workgroup ids are also updated from the department user list.
 */
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Models;
using IxleZo.Models.TaskModels;
using IxleZo.Services.CbConfigurationServices;
using IxleZo.Services.FileServices;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxleZo.Services.DictionariesService
{
    internal partial class AppDictionariesService : IAppDictionariesService
    {
        private readonly ILogger<AppDictionariesService> _logger;
        private readonly IDictionariesService _dictionariesService;
        private readonly ILocalizationService _ls;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ITaskFileCacheService _taskFileCacheService;
        private readonly IOrganizationsService _organizationsService;
        private readonly IUsersService _usersService;
        private readonly IClustersService _clustersService;
        private readonly IContractsService _contractsService;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly IAttachmentsService _attachmentsService;

        /// <summary>
        /// Every dependency is resolved here with GetRequiredService, so a missing registration
        /// throws at construction and not later during a reload.
        /// </summary>
        public AppDictionariesService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _ls = _serviceProvider.GetRequiredService<ILocalizationService>();
            _logger = _serviceProvider.GetRequiredService<ILogger<AppDictionariesService>>();
            _dictionariesService = _serviceProvider.GetRequiredService<IDictionariesService>();
            _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _taskFileCacheService = _serviceProvider.GetRequiredService<ITaskFileCacheService>();
            _organizationsService = _serviceProvider.GetRequiredService<IOrganizationsService>();
            _usersService = _serviceProvider.GetRequiredService<IUsersService>();
            _clustersService = _serviceProvider.GetRequiredService<IClustersService>();
            _contractsService = _serviceProvider.GetRequiredService<IContractsService>();
            _configurationProvider = _serviceProvider.GetRequiredService<ICerebellumConfigurationProvider>();
            _attachmentsService = _serviceProvider.GetRequiredService<IAttachmentsService>();
        }

        /// <summary>
        /// Order matters: organisations must load before work types, which map organisation ids
        /// into departments, and work types before file groups, which look up work types by id. If
        /// one step throws, the later steps are skipped and the caches already replaced keep their
        /// new values.
        /// </summary>
        public async Task Reload()
        {
            _logger.LogInformation(nameof(Reload));
            ReloadStadiums();
            await ReloadPrioritiesAsync();
            await ReloadOrganisationsAsync();
            await ReloadUsersAsync();
            await ReloadStagesAsync();
            await ReloadClusters();
            await ReloadContracts();
            await _configurationProvider.ReloadConfiguration();
            await ReloadUserTagsAsync();
            await ReloadWorkTypesAsync();
            await ReloadCustomFieldsAsync();
            await ReloadFileGroups();
        }

        public IEnumerable<PriorityM> GetPriorities()
        {
            return _priorities;
        }
        public IEnumerable<Organization> GetOrganisations()
        {
            return _organization;
        }

        public IEnumerable<OrgM> GetOrganisationModels()
        {
            return _organisationModels;
        }

        public IEnumerable<StadiumM> GetStadiums()
        {
            return _stadiums;
        }

        /// <summary>
        /// A null id returns the whole cached list. Otherwise the Where is lazy, so it filters
        /// whatever _depUsers holds when the result is enumerated. For example, 5 yields only users
        /// whose DepartmentId is 5.
        /// </summary>
        public IEnumerable<DepUser> GetDepUsers(int? departmentId = null)
        {
            if (departmentId == null)
            {
                return _depUsers;
            }

            return _depUsers.Where(w => w.DepartmentId == departmentId);
        }

        public IEnumerable<StageM> GetStages()
        {
            return _stages;
        }

        public IEnumerable<Cluster> GetClusters()
        {
            return _clusters;
        }
        public IEnumerable<Contract> GetContracts()
        {
            return _contracts;
        }
        public IEnumerable<Tag> GetUserTags()
        {
            return _userTags;
        }
        public IEnumerable<WorkTypeM> GetWorkTypes()
        {
            return _workTypes;
        }
        public IEnumerable<FileGroupM> GetFileGroups()
        {
            return _fileGroups;
        }

        public IEnumerable<CustomFieldM> GetCustomFields()
        {
            return _customFields;
        }

        public IEnumerable<WorkTypeGroup> GetWorkTypeGroups()
        {
            return _workTypeGroups;
        }
        #region Reloads
        private void ReloadStadiums()
        {
            // The three stadiums are fixed, with ids 0, 1 and 2 and localized labels. No service
            // call is made, so this step is synchronous.
            _stadiums = new List<StadiumM> { new StadiumM(0, _ls.Loc("StadiumRejected")), new StadiumM(1, _ls.Loc("StadiumInProgress")), new StadiumM(2, _ls.Loc("StadiumDone")) };
        }
        private async Task ReloadCustomFieldsAsync()
        {
            var load = await _dictionariesService.GetCustomFields();
            // Fields are bucketed by GroupName, with groups kept in order of their first
            // appearance, and sorted by Order within each group. For example, A(X, order 2), B(Y,
            // order 1) and C(X, order 1) come out as C, A, B.
            _customFields = load.List.GroupBy(x => x.GroupName).SelectMany(x => x.OrderBy(y => y.Order)).Select(x => new CustomFieldM(x)).ToList();
        }
        /// <summary>
        /// With no sticker this builds the id 0 "without sticker" group, which is marked IsForAll.
        /// A sticker becomes a group limited to the work types it lists.
        /// </summary>
        private FileGroupM Create(StickerInfo sticker = null)
        {
            _logger.LogDebug("Create FileGroup");
            if (sticker == null)
            {
                return new FileGroupM
                {
                    Id = 0,
                    Name = _ls.Localize("WithoutSticker"),
                    IsForAll = true
                };
            }
            // Sticker work type ids are resolved against the cached work types, and ids with no
            // loaded work type are dropped. This is why work types have to be reloaded first.
            var wts = sticker.WorkTypeIds?
                .Select(x => GetWorkTypes().FirstOrDefault(wt => wt.Id == x))
                .Where(w => w != null).SkipExceptions().ToList();
            // A sticker whose WorkTypeIds is null gets an empty list, so AccessableInWorkTypes is
            // never null here.
            wts ??= new List<WorkTypeM>();
            return new FileGroupM
            {
                Id = sticker.Id,
                Name = sticker.Title,
                Description = sticker.Description,
                AccessableInWorkTypes = wts
            };
        }
        private async Task ReloadFileGroups()
        {
            _logger.LogDebug("Reload file groups");
            var attachmentStickerList = await _attachmentsService.GetStickers();
            // The list is rebuilt on each reload. The default group is always at index 0, followed
            // by the stickers in the order the service returned them.
            _fileGroups = new List<FileGroupM>();
            _fileGroups.Add(Create());
            foreach (var sticker in attachmentStickerList)
            {
                _fileGroups.Add(Create(sticker));
            }
        }
        private async Task ReloadUserTagsAsync()
        {
            _logger.LogDebug("Reloa user tags");
            _userTags = await _usersService.GetTagsList(1, 1000);

            // Each tag's Color gets a "#" prefix, so "ff0000" becomes "#ff0000". This runs on
            // freshly fetched tags, so the prefix is not doubled across reloads.
            _userTags.ToList().ForEach(w => w.Color = $"#{w.Color}");
        }
        private async Task ReloadContracts()
        {
            _logger.LogDebug("ReloadContracts");
            // The request limit caps how many contracts are cached at 10000.
            var load = await _contractsService.GetСontracts(new ContractListRequest { Limit = 10000 });
            _contracts = new List<Contract>(load.Items);
        }

        private async Task ReloadClusters()
        {
            _logger.LogDebug("ReloadClusters");
            // At most 100000 clusters are requested.
            var load = await _clustersService.GetClusters(new ClusterListRequest { Limit = 100000 });

            _clusters = load.ToList();
        }

        private async Task ReloadStagesAsync()
        {
            _logger.LogDebug("Reload stages");

            var loaded = await _dictionariesService.GetStatuses();

            _stages = loaded.List.Select(x => new StageM(x)).ToList();
        }

        private async Task ReloadUsersAsync()
        {
            _logger.LogDebug("Reload users");
            var d = await _usersService.GetDepUsers();
            _depUsers = d;
            // The current user's WorkgroupIds are copied from their department user record. If the
            // user is not in the list, the previous value is left unchanged.
            var user = _depUsers.FirstOrDefault(w => w.Id == _currentUserProvider.GetCurrentUser().Id);
            if (user != null)
            {
                _currentUserProvider.GetCurrentUser().WorkgroupIds = user.WorkgroupIds;
            }
        }

        private async Task ReloadWorkTypesAsync()
        {
            _logger.LogDebug("Reload work types");

            // Groups are loaded first so that each work type can be linked to its group below. A
            // work type with no matching group id gets a null group.
            _workTypeGroups = await _dictionariesService.GetWorkTypeGroups(true);

            var wts = await _dictionariesService.GetWorkTypesCompressed(true, false);

            _workTypes = new List<WorkTypeM>();

            foreach (var workType in wts.List)
            {
                // A failure on one work type is logged and that work type is left out, while the
                // rest still load.
                try
                {
                    var icon = await _taskFileCacheService.GetDictionarieImage("department_files/department_icons/", workType.Icon);
                    var altIcon = await _taskFileCacheService.GetDictionarieImage("department_files/department_icons/", workType.Icon);

                    var group = _workTypeGroups.FirstOrDefault(g => g.Id == workType.GroupId);
                    workType.DefaultType = workType.Default;

                    // Because && binds tighter than ||, this means "Default, or neither list has
                    // entries", and such types get every organisation id. An empty list is used if
                    // organisations are not loaded.
                    if (workType.Default || workType.ExcludedOrganizations.Count == 0 && workType.IncludedOrganizations.Count == 0)
                    {
                        workType.Departments = _organization != null ? _organization.Select(w => w.Id).ToList() : new List<int>();
                    }
                    else if (workType.IncludedOrganizations.Count != 0)
                    {
                        // When included organisations are given, they are used as the departments
                        // exactly as listed.
                        workType.Departments = workType.IncludedOrganizations;
                    }
                    else if (workType.ExcludedOrganizations.Count != 0)
                    {
                        // Otherwise all organisations except the excluded ones are used. For
                        // example, organisations 1, 2 and 3 with [2] excluded give [1, 3].
                        workType.Departments = _organization != null ? _organization.Where(w => !workType.ExcludedOrganizations.Contains(w.Id)).Select(w => w.Id).ToList() : new List<int>();
                    }
                    else if (workType.Departments == null)
                    {
                        workType.Departments = new List<int>();
                    }
                    _workTypes.Add(new WorkTypeM(workType, group, icon, altIcon));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in ReloadWorkTypesAsync");
                }
            }
        }

        private async Task ReloadPrioritiesAsync()
        {
            _logger.LogDebug("Reload priorities");

            _currentUserProvider.GetCurrentUser().Uri.ToString();

            var url = await _dictionariesService.GetPriorities();

            // Icons for all priorities are fetched at the same time, and ToArray starts every task
            // right away.
            var tasks = url.List.Select(async x =>
            {
                var icon = await _taskFileCacheService.GetDictionarieImage("department_files/news_category/", x.Icon);
                return new PriorityM(x, icon);
            })
                .ToArray();
            // Reading Result afterwards does not block, because WhenAll has completed every task.
            // The priorities keep the service's order. If any icon fetch fails, WhenAll rethrows
            // and _priorities is left as it was.
            await Task.WhenAll(tasks);

            _priorities = tasks.Select(x => x.Result).ToList();
        }

        private async Task ReloadOrganisationsAsync()
        {
            _logger.LogDebug("Reload priorities");

            var organisationsModel = await _organizationsService.GetOrganizations(true);
            _organization = organisationsModel;
            // _organization keeps the service's order, while the OrgM models are sorted by
            // OrgName.
            _organisationModels = _organization.Select(x => new OrgM(x)).OrderBy(w => w.OrgName).ToList();
        }
        #endregion
    }
}
