/*
 * Supplies the server configuration either as a typed Configuration or as a raw JObject, with a
 * reload entry point, service objects and Java options sections.
 */
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.CerebellumConfigurationProvider
{
    public interface ICerebellumConfigurationProvider
    {
        Task<Configuration> GetCerebellumConfig();
        Task<JObject> GetCerebellumConfigAll();
        /// <summary>
        /// The only synchronous member here; every other member returns a Task.
        /// </summary>
        Configuration GetCerebellumConfigSynchronously();
        Task<IEnumerable<ServiceObjects>> GetServiceObjectsConfiguration();
        Task<Configuration> ReloadConfiguration();
        Task<JavaOptionsConfiguration> GetJavaOptionsConfiguration();
    }
}
