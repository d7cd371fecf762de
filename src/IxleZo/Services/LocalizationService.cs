/*
 * Serves localized strings through an indexer, handing each key straight to LocalizationManager
 * and returning its answer unchanged.
 */
using CerebellumCoreBusinessLayer;
using CerebellumCoreBusinessLayerM;
using CerebellumCoreBusinessLayerRegistry;
using CerebellumCoreBusinessLayerSprototype;
using CerebellumCoreBusinessLayerState;
using CerebellumCoreBusinessLayerState.StateGraph.Serialize;
using CerebellumRestLib;
using CerebellumRestLib.Apps;
using CerebellumRestLib.BackErrors;
using IxleZo.Contracts;
using DesktopCoreLib.Localization;
using LogServiceLib.Exceptions;
using LogServiceLib.Logger;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlugginGead;
using System.Runtime.CompilerServices;

namespace IxleZo.Services
{
    public class LocalizationService : ILocalizationService
    {
        /// <summary>
        /// Indexer form lets bindings read entries with paths such as "[Detach]"; the result may be
        /// null.
        /// </summary>
        public string? this[string key]
        {
            get
            {
                return LocalizationManager.GetLocalizeString(key);
            }
        }
    }
}
