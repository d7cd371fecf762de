/*
 * JSON shape of a file field value: optional guid string and numeric id.
 */
using System;
using Newtonsoft.Json;

namespace IxleZo.Models.TaskModels.CustomFields;

internal class FileCustomFieldValueResult {
    [JsonProperty("guid")]
    public string? Guid { get; set; }

    [JsonProperty("id")]
    public long? Id { get; set; }
}
