namespace ObjectTools
{
    /// <summary>
    /// The Calendar part's support info, reporting this assembly's attributes.
    /// </summary>
    public class PluginSupportInfo : CalendarEffect.PluginSupportInfo
    {
    }
}
