/*
 * Keeps each user's Excel field-export settings in a JSON file. The file maps user Id to that
 * user's configs, and there is one file per server host, with a separate file for schedule
 * exports. LoadConfig reads the whole file into _fullConfig and returns the current user's part.
 * SaveConfig then puts the user's entry back into that map and rewrites the file, so LoadConfig
 * must run first.
 */
using CerebellumRestLib.Models;
using CerebellumRestLib.Queries.Providers.Abstract;

using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using IxleZo.ViewModels;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels
{
    internal class ExcelFieldsExportConfigVM : ViewModelBase
    {
        private const string TASKS_CONFIG_FILE_NAME = "ExcelFieldsConfig.json";
        private const string SCHEDULE_CONFIG_FILE_NAME = "ScheduleExcelFieldsConfig.json";

        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly bool _forScheduleExport;

        /// <summary>
        /// Holds every user's entries from the file, so a save by one user keeps the other users'
        /// configs.
        /// </summary>
        private Dictionary<int, IEnumerable<ExcelFieldsConfig>> _fullConfig;

        public ExcelFieldsExportConfigVM(ICurrentUserProvider currentUserProvider, bool forScheduleExport = false)
        {
            _currentUserProvider = currentUserProvider;
            _forScheduleExport = forScheduleExport;
        }

        public void SaveConfig(IEnumerable<ExcelFieldsConfig> configs)
        {
            var currentUser = _currentUserProvider.GetCurrentUser();
            // Replaces the user's earlier entry if there is one, otherwise adds a new one.
            if (_fullConfig.ContainsKey(currentUser.Id))
                _fullConfig[currentUser.Id] = configs;
            else
                _fullConfig.Add(currentUser.Id, configs);
            var json = JsonConvert.SerializeObject(_fullConfig, Formatting.Indented);
            var storePath = GetStorePath();
            // GetDirectoryName can return null for a root path, so this falls back to an empty
            // string.
            var storeDir = Path.GetDirectoryName(storePath) ?? string.Empty;
            if (!Directory.Exists(storeDir))
                Directory.CreateDirectory(storeDir);
            File.WriteAllText(storePath, json);
        }

        public IEnumerable<ExcelFieldsConfig> LoadConfig()
        {
            var storePath = GetStorePath();
            // With no file yet, starts an empty map so a later SaveConfig can add to it.
            if (!File.Exists(storePath))
            {
                _fullConfig = new Dictionary<int, IEnumerable<ExcelFieldsConfig>>();
                return new List<ExcelFieldsConfig>();
            }

            var fileContent = File.ReadAllText(storePath);
            _fullConfig = JsonConvert.DeserializeObject<Dictionary<int, IEnumerable<ExcelFieldsConfig>>>(fileContent);

            var currentUser = _currentUserProvider.GetCurrentUser();
            // A user with no saved entry gets an empty list.
            if (_fullConfig.TryGetValue(currentUser.Id, out var currentUserConfig))
                return currentUserConfig.Select(x => x);
            else
                return new List<ExcelFieldsConfig>();
        }

        private string GetStorePath()
        {
            // For example, this gives
            // BaseDirectory\Data\Settings\<host>\ScheduleExcelFieldsConfig.json when
            // forScheduleExport is true.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Data", "Settings", _currentUserProvider.GetCurrentUser().Uri.Host,
                _forScheduleExport ? SCHEDULE_CONFIG_FILE_NAME : TASKS_CONFIG_FILE_NAME);
        }
    }
}
