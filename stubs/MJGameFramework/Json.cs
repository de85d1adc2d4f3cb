// Stand-in for the framework's JSON writer (MJGameFramework.Json): an object of named values written
// as JSON text by System.Text.Json.
using System.Collections.Generic;
using System.Text.Json;

namespace MJGameFramework.Json
{
    public class JsonProperty
    {
        internal readonly object value;

        public JsonProperty(object value)
        {
            this.value = value;
        }
    }

    public class JsonObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>A null key is skipped: callers leave empty slots in their key arrays.</summary>
        public JsonProperty this[string key]
        {
            set
            {
                if (key != null)
                    properties[key] = value?.value;
            }
        }

        public override string ToString()
        {
            return JsonSerializer.Serialize(properties);
        }
    }
}
