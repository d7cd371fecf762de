/*
 * Loads reference dictionaries from REST services into private fields and hands them out through
 * getters that return the cached collections as they are. Reload fetches everything one step after
 * another, and the order matters: current user and roles come before work types, organizations
 * before work types, and work types before file groups, because each later step reads fields the
 * earlier ones set. After construction, the current user provider's DictionariesChanged event
 * triggers partial reloads chosen by dictionary type. Each reload builds its result and then
 * replaces the field, and every getter returns null until its reload has run at least once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Events;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LocalizationService;
using Cluster = CerebellumRestLib.Models.JSON.Entities.Cluster;
using Priority = CerebellumRestLib.Models.JSON.Entities.Priority;
using Status = CerebellumRestLib.Models.JSON.Entities.Status;
using Tag = CerebellumRestLib.Models.JSON.Entities.Tag;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DesktopCoreLib.Services.AppDictionariesService
{
    public class AppDictionariesService : IAppDictionariesService
    {
        private readonly IServiceProvider _serviceProvider;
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
        /// Supplies a fallback color per status id, used when the server gives no stage color or
        /// one that cannot be parsed.
        /// </summary>
        private readonly StageColorProvider _stageColorProvider = new StageColorProvider();
        
        /// <summary>
        /// Each cache below stays null until its reload method assigns it, and getters return these
        /// references directly.
        /// </summary>
        private List<PriorityM> _priorities;
        private List<StadiumM> _stadiums;
        private List<Organization> _organizations;
        private List<OrgM> _organisationModels;
        private List<DepUser> _depUsers;
        private List<StageM> _stages;
        private List<Cluster> _clusters;
        private List<Contract> _contracts;
        
        private List<Tag> _userTags;
        /// <summary>
        /// Holds only the work types whose RoleIds contain the current user's role, while the next
        /// field holds every work type that loaded without error.
        /// </summary>
        private List<WorkTypeM> _workTypes;
        private List<WorkTypeM> _workTypesAll;
        private List<WorkTypeGroup> _workTypeGroups;
        private List<FileGroupM> _fileGroups;
        /// <summary>
        /// Holds the fields with Id &gt;= 0, while the next field holds every field the server
        /// returned.
        /// </summary>
        private List<CustomFieldM> _customFields;
        private List<CustomFieldM> _fieldsAll;
        private IEnumerable<UserRoleInfo> _userRoles;
        private CurrentUserInfo _currentUserInfo;

        /// <summary>
        /// Every dependency is resolved here with GetRequiredService, so construction throws if any
        /// of them is not registered, and the event subscription at the end starts partial reloads
        /// from then on.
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
            
            _currentUserProvider.DictionariesChanged += DictionariesChangedHandler;
        }

        public async Task Reload()
        {
            _logger.LogInformation(nameof(Reload));
                
            // Stadiums come from localized strings only, so this step needs no network call and
            // runs first.
            ReloadStadiums();

            // ReloadWorkTypesAsync reads _currentUserInfo.RoleId and _userRoles, so these two must
            // finish before it, and each await runs in turn so an exception here stops all later
            // steps.
            await ReloadCurrentUser();
            await ReloadUserRolesAsync();
            
            await ReloadPrioritiesAsync();
            // Organizations must load before work types, which build their Departments lists from
            // _organizations.
            await ReloadOrganisationsAsync();
            await ReloadUsersAsync();
            await ReloadStagesAsync();
            await ReloadClusters();
            await ReloadContracts();
            await _configurationProvider.ReloadConfiguration();
            await ReloadUserTagsAsync();
            await ReloadWorkTypesAsync();
            // Also sets _customFields, which is why no separate custom-field reload appears in
            // this sequence.
            await ReloadFieldsAllAsync();
            // Runs last because Create looks work types up in the full work type list.
            await ReloadFileGroups();
        }

        public async Task ReloadClusters()
        {
            _logger.LogDebug(nameof(ReloadClusters));
            // The large Limit asks for all clusters in one request, with no paging.
            _clusters = (await _clustersService.GetClusters(new ClusterListRequest { Limit = 100000 })).ToList();
        }

        public IEnumerable<PriorityM> GetPriorities()
        {
            return _priorities;
        }

        public IEnumerable<Organization> GetOrganisations()
        {
            return _organizations;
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
        /// With no id every user is returned; otherwise the result lazily filters to users whose
        /// OrganizationIds contain the id, e.g. id 5 keeps a user with [2, 5].
        /// </summary>
        public IEnumerable<DepUser> GetDepUsers(int? departmentId = null)
        {
            if (departmentId == null)
                return _depUsers;
            return _depUsers.Where(w => w.OrganizationIds.Contains(departmentId.Value));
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
        public IEnumerable<WorkTypeM> GetWorkTypesAll()
        {
            return _workTypesAll;
        }

        public IEnumerable<FileGroupM> GetFileGroups()
        {
            return _fileGroups;
        }

        public IEnumerable<CustomFieldM> GetCustomFields()
        {
            return _customFields;
        }
        public IEnumerable<CustomFieldM> GetFieldsAll()
        {
            return _fieldsAll;
        }

        public IEnumerable<WorkTypeGroup> GetWorkTypeGroups()
        {
            return _workTypeGroups;
        }

        public CurrentUserInfo GetCurrentUserInfo()
        {
            return _currentUserInfo;
        }

        public IEnumerable<UserRoleInfo> GetUserRoles()
        {
            return _userRoles;
        }

        private void ReloadStadiums()
        {
            // Ids 0, 1 and 2 are fixed and only the display names depend on the current
            // localization.
            _stadiums = new List<StadiumM>
            {
                new StadiumM(0, _ls.Loc("StadiumRejected")),
                new StadiumM(1, _ls.Loc("StadiumInProgress")),
                new StadiumM(2, _ls.Loc("StadiumDone"))
            };
        }
        private async Task ReloadCustomFieldsAsync()
        {
            var listResponse = await _dictionariesService.GetCustomFields();
            // Blank or whitespace group names become null, so all ungrouped fields fall under one
            // null key.
            listResponse.List.ForEach(w =>
            {
                if (string.IsNullOrWhiteSpace(w.GroupName))
                {
                    w.GroupName = null;
                }
            });

            // Union puts ungrouped fields first and drops equal duplicates, and GroupBy keeps
            // groups in the order their keys first appear. For A(g1), B(none), C(g2), D(g1) the
            // Union gives B, A, C, D and grouping yields B, A, D, C, so each group ends up
            // together.
            var fields = listResponse.List.Where(w => w.GroupName == null).Union(listResponse.List.Where(w => w.GroupName != null));
            _customFields = fields.GroupBy(x => x.GroupName)
                .SelectMany(x => x).Select(x => new CustomFieldM(x)).ToList();
            
        }
        
        private async Task ReloadFieldsAllAsync()
        {
            var listResponse = await _dictionariesService.GetFields();
            // Same normalization of blank group names as in ReloadCustomFieldsAsync, applied to
            // the entities returned by the service.
            listResponse.List.ForEach(w =>
            {
                if (string.IsNullOrWhiteSpace(w.GroupName))
                {
                    w.GroupName = null;
                }
            });

            // fields is a deferred query and is enumerated once per list below, with ungrouped
            // fields first and same-group fields together.
            var fields = listResponse.List.Where(w => w.GroupName == null).Union(listResponse.List.Where(w => w.GroupName != null));
            _fieldsAll = fields.GroupBy(x => x.GroupName)
                .SelectMany(x => x).Select(x => new CustomFieldM(x)).ToList();
            // Fields with a negative Id appear in _fieldsAll but are left out of _customFields.
            _customFields = fields.Where(w => w.Id >= 0).GroupBy(x => x.GroupName)
                .SelectMany(x => x).Select(x => new CustomFieldM(x)).ToList();
        }

        private async Task ReloadWorkTypesAsync()
        {
            _logger.LogDebug($"Reload work types");
            
            // Groups load first so each work type can be paired with its group by GroupId, and the
            // pairing is null when no group matches.
            _workTypeGroups = await _dictionariesService.GetWorkTypeGroups(true);
            var wtListResponse = await _dictionariesService.GetWorkTypesCompressed(true);
            var workTypes = new List<WorkTypeM>();
            var workTypesAll = new List<WorkTypeM>();

            foreach (var workType in wtListResponse.List)
            {
                // Any exception for a single work type is logged and that work type is left out of
                // both lists, while the loop goes on with the rest.
                try
                {
                    var icon = await _taskFileCacheService.GetDictionarieImage("department_files/department_icons/", workType.Icon);
                    var iconOffline = await _taskFileCacheService.GetDictionarieImage("department_files/department_icons/", workType.Icon);
                    var group = _workTypeGroups.FirstOrDefault(g => g.Id == workType.GroupId);
                    workType.DefaultType = workType.Default;
                    // Default work types get every loaded organization, and the list is empty if
                    // organizations have not been loaded yet.
                    if (workType.Default)
                    {
                        workType.Departments = _organizations != null ? _organizations.Select(w => w.Id).ToList() : new List<int>();
                    }
                    else if (workType.IncludedOrganizations.Count > 0)
                    {
                        //// Если работа доступна только для выбранных организаций:
                        workType.Departments = workType.IncludedOrganizations;
                    }
                    else if (workType.ExcludedOrganizations.Count > 0)
                    {
                        //// Если работа доступна для всех организаций, кроме выбранных:
                        workType.Departments = _organizations != null ? _organizations.Where(w => !workType.ExcludedOrganizations.Contains(w.Id)).Select(w => w.Id).ToList() : new List<int>();
                    }
                    else if (workType.Departments == null)
                    {
                        // A work type with no default flag, no included or excluded organizations
                        // and no departments gets an empty list rather than null.
                        workType.Departments = new List<int>();
                    }
                    // A null RoleIds means every known role, e.g. roles 1, 2 and 3 give [1, 2, 3],
                    // so such a work type is visible to any role.
                    if (workType.RoleIds == null)
                    {
                        workType.RoleIds = _userRoles != null ? _userRoles.Select(w => w.Id).ToList() : new List<int>();
                    }
                    // If _currentUserInfo is null this throws before either Add, and the catch
                    // below then drops the work type from both lists.
                    if(workType.RoleIds.Contains(_currentUserInfo.RoleId))
                        workTypes.Add(new WorkTypeM(workType, group, icon, iconOffline));
                    workTypesAll.Add(new WorkTypeM(workType, group, icon, iconOffline));
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error in ReloadWorkTypesAsync");
                }
            }
            // Both lists are swapped in only after the loop, so readers keep seeing the previous
            // lists until the whole rebuild is done.
            this._workTypes = workTypes;
            _workTypesAll = workTypesAll;
        }

        private async Task ReloadFileGroups()
        {
            _logger.LogDebug("Reload file groups");
            var stickers = await _attachmentsService.GetStickers();
            this._fileGroups = new List<FileGroupM>();

            // The first entry is always the localized group with Id 0, followed by one group per
            // sticker in the order the service returns them.
            _fileGroups.Add(Create());
            foreach (var sticker in stickers)
            {
                this._fileGroups.Add(Create(sticker));
            }
        }
        
        /// <see cref="CerebellumRestLib.Models.JSON.Entities.StickerInfo"/>
        private FileGroupM Create(StickerInfo sticker = null) 
        {
            _logger.LogDebug("Create FileGroup");
            // With no sticker, Create builds the group marked IsForAll, which stands for files
            // that have no sticker.
            if (sticker == null)
            {
                return new FileGroupM
                {
                    Id = 0,
                    Name = _ls.Localize("WithoutSticker"),
                    IsForAll = true,
                };
            }
            // Sticker work type ids that match no loaded work type are dropped, a null id list
            // gives an empty list, and ids are only looked up in the full list, so _workTypesAll
            // must be loaded when any ids are present.
            var accessableInWorkTypes = (sticker.WorkTypeIds?.Select(x => GetWorkTypesAll().FirstOrDefault(wt => wt.Id == x)).Where(w => w!=null).ToList()) ?? new List<WorkTypeM>();
            return new FileGroupM
            {
                Id = sticker.Id,
                Name = sticker.Title,
                Description = sticker.Description,
                AccessableInWorkTypes = accessableInWorkTypes,
            };
        }

        private async Task ReloadUserTagsAsync()
        {
            _logger.LogDebug($"Reloa user tags");
            // Asks for page offset 1 with up to 1000 tags.
            _userTags = await _usersService.GetTagsList(pageOffset: 1, limit: 1000);
            // Prefixes each tag color with '#', e.g. 'FF8800' becomes '#FF8800'.
            _userTags.ToList().ForEach(w => w.Color = "#" + w.Color);
        }

        private async Task ReloadContracts()
        {
            _logger.LogDebug(nameof(ReloadContracts));
            // The Limit of 10000 asks for all contracts in one request.
            ContractListRequest request = new ContractListRequest()
            {
                Limit = 10000
            };
            var response = await _contractsService.GetСontracts(request);
            // The service's Items are copied into a new list for the cache.
            _contracts = new List<Contract>(response.Items);
        }

        private async Task ReloadStagesAsync()
        {
            _logger.LogDebug("Reload stages");
            var stagesResponse = await _dictionariesService.GetStatuses();
            // Each status is paired with a color worked out by GetStageColor.
            _stages = stagesResponse.List.Select(x => new StageM(x, GetStageColor(x))).ToList();
        }

        private Color GetStageColor(Status status)
        {
            // The provider color is the default, and a parseable server color replaces it.
            var color = _stageColorProvider.GetColor(status.Id);
            var stageColor = status.Color;
            if (!string.IsNullOrEmpty(stageColor))
            {
                if (!stageColor.StartsWith("#")) stageColor = "#" + stageColor;
                if (TryParseColor(stageColor, out var newColor))
                {
                    color = newColor;
                }
            }

            // Alpha is always forced to 200. For server color '3366CC' the result is A=200, R=51,
            // G=102, B=204, whatever alpha came from parsing.
            return Color.FromArgb(200, color.R, color.G, color.B);
        }

        public bool TryParseColor(string colorStr, out Color color)
        {
            try
            {
                // Every '#' is removed before parsing as hex, so '#FF0000' and 'FF0000' parse the
                // same way.
                var i = int.Parse(colorStr.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
                // Color.FromArgb(int) reads the top byte as alpha, so six hex digits give alpha 0,
                // which GetStageColor then replaces.
                color = Color.FromArgb(i);
                return true;
            }
            catch
            {
                // Non-hex text, values over 32 bits and a null string (Replace then throws) all
                // end up here and return false with the default color.
                color = default(Color);
                return false;
            }
        }

        private async Task ReloadUsersAsync()
        {
            _logger.LogDebug("Reload users");
            _depUsers = await _usersService.GetDepUsers();
            // GetCurrentUser must return a non-null user, because its Id is read once per item
            // during the search.
            var currentUser = _depUsers.FirstOrDefault(w => w.Id == _currentUserProvider.GetCurrentUser().Id);
            if (currentUser != null)
                _currentUserProvider.GetCurrentUser().WorkgroupIds = currentUser.WorkgroupIds;
        }

        private async Task ReloadCurrentUser()
        {
            _logger.LogDebug(nameof(ReloadCurrentUser));
            _currentUserInfo = await _usersService.GetCurrentUser();
        }

        private async Task ReloadPrioritiesAsync()
        {
            _logger.LogDebug("Reload priorities");
            var url = _currentUserProvider.GetCurrentUser().Uri.ToString();
            var response = await _dictionariesService.GetPriorities();

            // All icon loads start at once, and the array keeps them in the same order as
            // response.List.
            var tasks = response.List
                .Select(async x => {
                    var icon = await _taskFileCacheService.GetDictionarieImage("department_files/news_category/", x.Icon);
                    return new PriorityM(x, icon);
                })
                .ToArray();

            // If any icon load fails, WhenAll rethrows and _priorities keeps its previous value.
            await Task.WhenAll(tasks);

            // Every task is complete at this point, so Result does not block.
            _priorities = tasks.Select(x => x.Result).ToList();
        }

        private async Task ReloadUserRolesAsync()
        {
            _logger.LogDebug("ReloadUserRoles");
            _userRoles = await _usersService.GetRoles();
        }

        private async Task ReloadOrganisationsAsync()
        {
            _logger.LogDebug("Reload priorities");
            // childOrg: true is passed to the organizations service on each load.
            _organizations = await _organizationsService.GetOrganizations(childOrg: true);
            
            // The models are sorted by name, but the raw _organizations list keeps the server's
            // order.
            _organisationModels = _organizations.Select(x => new OrgM(x)).OrderBy(w => w.OrgName).ToList();
        }

        /// <summary>
        /// async void cannot be awaited by whoever raises the event, so every failure must be
        /// caught and logged here or it would escape with no caller to see it.
        /// </summary>
        private async void DictionariesChangedHandler(object sender, DictionariesChangedEventArgs e)
        {
            try
            {
                switch (e.DictionaryType)
                {
                    // A Tasks change reloads fields, file groups, priorities and stages in that
                    // order, and file groups use the work type list already cached.
                    case EDictionaryType.Tasks:
                        await ReloadFieldsAllAsync();
                        await ReloadFileGroups();
                        await ReloadPrioritiesAsync();
                        await ReloadStagesAsync();
                        break;
                    case EDictionaryType.SystemSettings:
                        await _configurationProvider.ReloadConfiguration();
                        break;
                    // Only organizations are reloaded here, so work type Departments keep the
                    // organization set from the last work type reload.
                    case EDictionaryType.Organizations:
                        await ReloadOrganisationsAsync();
                        break;
                    case EDictionaryType.WorkTypes:
                        await ReloadWorkTypesAsync();
                        break;
                    case EDictionaryType.Users:
                        await ReloadUsersAsync();
                        break;
                    // Any other dictionary type is ignored.
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, $"Error in DictionariesChangedHandler: {exception.Message}" + Environment.NewLine + exception.StackTrace);
            }
        }
    }
}
