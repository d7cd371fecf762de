namespace DictationUiLib.Models;

/// <summary>One choice of a settings list: stored id and shown label.</summary>
public sealed record DictationSettingChoice(string Id, string Label);
