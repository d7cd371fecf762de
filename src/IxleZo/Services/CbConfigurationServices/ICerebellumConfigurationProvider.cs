/*
 * Declares access to the server configuration: the typed Configuration, asynchronously and
 * nullable or synchronously, the whole set as a JObject, the service objects and Java options
 * sections, and a reload that returns the configuration anew.
 */
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Services.CbConfigurationServices
{
    internal interface ICerebellumConfigurationProvider
    {
        Task<Configuration?> GetCerebellumConfig();
        Task<JObject> GetCerebellumConfigAll();
        /// <summary>
        /// Unlike GetCerebellumConfig, returns a non-nullable Configuration without a Task.
        /// </summary>
        Configuration GetCerebellumConfigSynchronously();
        Task<IEnumerable<ServiceObjects>?> GetServiceObjectsConfiguration();
        Task<Configuration?> ReloadConfiguration();
        Task<JavaOptionsConfiguration?> GetJavaOptionsConfiguration();
    }
}
