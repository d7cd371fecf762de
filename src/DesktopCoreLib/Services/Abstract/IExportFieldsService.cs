/*
 * Gives export fields matched by string key, the data types of those fields, and a flag for
 * whether repeated fields occur.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using System.Collections.Generic;

namespace DesktopCoreLib.Services.Abstract
{
    public interface IExportFieldsService
    {
        Dictionary<string, LayerField> GetMatchedFields();
        IEnumerable<string> GetMathedFieldDataType();
        bool HasRepeatFields { get; }
    }
}
