/*
 * Keeps per-layer default data filters in a JSON file that maps layer ids to filter item lists.
 * The file lives at BaseDirectory/Data/Settings/<host of the current user's
 * Uri>/LayerDataFilter.json, so each server host gets its own file. Every save rewrites the whole
 * file, and both methods hold one lock while they read or write. Errors are logged and swallowed:
 * a failed save leaves the file as it was, and a failed read returns null.
 */
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Services.LayersDataDefaultFilterService.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace IxleZo.Services.LayersDataDefaultFilterService
{
    class DefaultFilterService : IDefaultFilterService
    {
        private readonly ILogger<DefaultFilterService> _logger;
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// Instance-level lock shared by SetDefalutFilter and GetDefaultFilter, so reads and writes
        /// through this object never overlap; it does not cover other instances or processes.
        /// </summary>
        private object _lock = new object();

        public DefaultFilterService(ILogger<DefaultFilterService> logger, ICurrentUserProvider currentUser)
        {
            _logger = logger;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Сохранить настройки фильтра данных для слоя
        /// </summary>
        public void SetDefalutFilter(int layerId, IEnumerable<DefaultFilterItem> defaultFilters)
        {
            _logger.LogDebug($"SetDefalutFilter: {layerId}");

            lock(_lock)
            {
                try
                {
                    // The path is worked out again on every call, so a change of current user or
                    // host takes effect on the next call.
                    var filePath = GetStorePath();

                    if (File.Exists(filePath))
                    {
                        string jsonString = File.ReadAllText(filePath);
                        Dictionary<int, IEnumerable<DefaultFilterItem>> dictionary = JsonConvert.DeserializeObject<Dictionary<int, IEnumerable<DefaultFilterItem>>>(jsonString);

                        // Dictionary.Add throws on a duplicate key, so an existing entry is
                        // removed first; together this is an upsert. Example: a stored {5: A}
                        // saved with (5, B) becomes {5: B}, and saving (7, C) gives {5: B, 7: C}.
                        if (dictionary.ContainsKey(layerId))
                        {
                            dictionary.Remove(layerId);
                        }

                        dictionary.Add(layerId, defaultFilters);

                        jsonString = JsonConvert.SerializeObject(dictionary);
                        File.WriteAllText(filePath, jsonString);
                    }
                    else
                    {
                        var dictionary = new Dictionary<int, IEnumerable<DefaultFilterItem>>();
                        dictionary.Add(layerId, defaultFilters);

                        var dictString = JsonConvert.SerializeObject(dictionary);
                        // The directory only has to be created on this branch, because an existing
                        // file implies its folder exists.
                        var directory = Path.GetDirectoryName(filePath);

                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        File.WriteAllText(filePath, dictString);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown, so the caller cannot tell whether the save
                    // happened.
                    _logger.LogError(ex, $"Error in SetDefalutFilter: {ex.Message + Environment.NewLine + ex.StackTrace}");
                }
            }            
        }

        /// <summary>
        /// Получить фильтр на слою по умолчанию
        /// </summary>
        public IEnumerable<DefaultFilterItem> GetDefaultFilter(int layerId)
        {
            _logger.LogDebug($"GetDefaultFilter: {layerId}");

            lock (_lock)
            {
                try
                {
                    var filePath = GetStorePath();

                    if (File.Exists(filePath))
                    {
                        string jsonString = File.ReadAllText(filePath);
                        Dictionary<int, IEnumerable<DefaultFilterItem>> dictionary = JsonConvert.DeserializeObject<Dictionary<int, IEnumerable<DefaultFilterItem>>>(jsonString);

                        // A layer with no entry falls through to the null below, the same result
                        // as a missing file or a read error.
                        if (dictionary.TryGetValue(layerId, out var result))
                        {
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in GetDefaultFilter: {ex.Message + Environment.NewLine + ex.StackTrace}");
                }

                return null;
            }
        }

        /// <summary>
        /// Depends on the current user provider returning a user with a non-null Uri; any failure
        /// here is thrown inside the try blocks and logged.
        /// </summary>
        private string GetStorePath()
            => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Settings", _currentUser.GetCurrentUser().Uri.Host, "LayerDataFilter.json");
    }
}
