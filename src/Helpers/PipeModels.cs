/*
 * Defines the JSON shapes of requests written to and replies read from the pipe by AppClient. The
 * DataMember names fix the lowercase JSON keys, and EmitDefaultValue = false leaves null members
 * out, so a request with only Type set is written as {"type":"exit-with-state"}.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZenleNix.Helpers
{
    [DataContract]
    public class PipeRequest
    {
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "args", EmitDefaultValue = false)]
        public string[] Args { get; set; }

        [DataMember(Name = "context", EmitDefaultValue = false)]
        public string Context { get; set; }

        [DataMember(Name = "script", EmitDefaultValue = false)]
        public string Script { get; set; }

        [DataMember(Name = "vars", EmitDefaultValue = false)]
        public Dictionary<string, object> Vars { get; set; }

        [DataMember(Name = "includes", EmitDefaultValue = false)]
        public List<string> Includes { get; set; }
    }

    [DataContract]
    public class PipeResponse
    {
        [DataMember(Name = "value", EmitDefaultValue = false)]
        public object Value { get; set; }

        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        /// <summary>
        /// The initializer applies only to objects built in code; DataContractJsonSerializer does
        /// not run initializers when reading, so a reply without "type" comes back with Type null.
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; } = "eval-result";
    }
}
