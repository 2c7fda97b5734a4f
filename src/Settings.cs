/*
 * Exposes three string settings through the ApplicationSettingsBase indexer, whose keys match the
 * property names. Application-scoped values are not persisted by Save, but the setters still
 * change the in-memory value.
 */
using System.Configuration;

namespace ImageCopy
{
    // The program's settings, declared in App.config.
    internal sealed class Settings : ApplicationSettingsBase
    {
        [ApplicationScopedSetting]
        public string ConfigurationFilePath
        {
            get { return (string)this["ConfigurationFilePath"]; }
            set { this["ConfigurationFilePath"] = value; }
        }

        [ApplicationScopedSetting]
        public string URLversion
        {
            get { return (string)this["URLversion"]; }
            set { this["URLversion"] = value; }
        }

        [ApplicationScopedSetting]
        public string URLdownload
        {
            get { return (string)this["URLdownload"]; }
            set { this["URLdownload"] = value; }
        }
    }
}
