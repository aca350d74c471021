using System.Configuration;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs one by this name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DatabaseStructureCompare.Tests
{
    internal static class TestSettings
    {
        /// <summary>
        /// The test host reads no ZallaRix.exe.config, so its settings would fall back to the
        /// code's defaults (the fixed 203.0.113.10). Before any test runs, the values of the
        /// shipped App.config (copied beside ZallaRix.exe) are put in their place.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadShippedConfig()
        {
            string exe = typeof(Helpers.BuildInfo).Assembly.Location;
            Configuration config = ConfigurationManager.OpenExeConfiguration(exe);
            var section = (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections["ZallaRix.Properties.Settings"];
            foreach (SettingElement setting in section.Settings)
                ZallaRix.Properties.Settings.Default[setting.Name] = setting.Value.ValueXml.InnerText;
        }
    }
}
