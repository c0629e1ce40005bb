using Newtonsoft.Json;

namespace ServiceNowConnector
{
    /// <summary>
    /// Typed records of the ServiceNow tables the connector reads; GetDataObjectList requests the
    /// fields named by each JsonProperty.
    /// </summary>
    class ServiceNowTableDefinition
    {
        public class sys_db_object
        {
            [JsonProperty("name")]
            public string name { get; set; }

            [JsonProperty("label")]
            public string label { get; set; }
        }

        public class sys_dictionary
        {
            [JsonProperty("name")]
            public string name { get; set; }

            [JsonProperty("element")]
            public string element { get; set; }

            [JsonProperty("column_label")]
            public string column_label { get; set; }

            [JsonProperty("internal_type")]
            public string internal_type { get; set; }
        }
    }
}
