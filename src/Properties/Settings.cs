using System.Configuration;

namespace AllaVia.Properties
{
    /// <summary>
    /// Binds every setting of the generated class to DurableSettingsProvider. Kept apart from
    /// Settings.Designer.cs, which is regenerated whenever the settings change.
    /// </summary>
    [SettingsProvider(typeof(DurableSettingsProvider))]
    internal sealed partial class Settings
    {
    }
}
