using Newtonsoft.Json;
using SQLServer2MongoDb.Settings;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// A configuration stored on the config service. The list call returns it without the config
    /// text; getConfigById returns the text, which is then parsed into QuerySetting.
    /// </summary>
    public class Config
    {
        public string id { get; set; }
        public string name { get; set; }
        public string config { get; set; }
        public int num_config { get; set; }
        public bool is_get_full_config { get; set; }

        [JsonIgnore]
        public QuerySettingInfo QuerySetting { get; set; }
    }
}
