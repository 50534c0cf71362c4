using System;
using System.IO;
using Newtonsoft.Json;

namespace Jupiter.BaseLib {
    /// <summary>
    /// Settings read once from jupiter_settings.json beside the library; a caller may change the
    /// values after loading.
    /// </summary>
    public class ConfigCenter {
        public const string SettingsFileName = "jupiter_settings.json";

        public static ConfigCenter Instance { get; } = JsonConvert.DeserializeObject<ConfigCenter>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SettingsFileName)));

        public PreferenceConfigSection PreferenceConfigSection { get; set; } = new PreferenceConfigSection();
    }

    public class PreferenceConfigSection {
        /// <summary>Root of the adapters' data paths.</summary>
        public string TradingFilePath { get; set; }

        /// <summary>Today unless the settings name a date.</summary>
        public DateTime TradingDate { get; set; } = DateTime.Today;

        /// <summary>Names the Iwin adapter's run folder.</summary>
        public string TraderId { get; set; }
    }
}
