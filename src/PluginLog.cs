namespace MelveVo.Plugin.Tax.CaliforniaTax;

public static class PluginLog
{
    /// <summary>The plugin's system name, as in plugin.json</summary>
    public const string SystemName = "MelveVo.Tax.CaliforniaTax";
}
