/*
 * Describes one server entry deserialized by Newtonsoft.Json from the title, url, file and type
 * keys.
 */
using Newtonsoft.Json;
using System;

namespace SyvoLio.Models
{
    public class Server
    {
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }
        [JsonProperty(PropertyName = "file")]
        public string File { get; set; }
        /// <summary>
        /// A JSON number maps to the matching ServerType value: 1 is SSTP, 2 is L2TP and 3 is OPEN.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public ServerType Type { get; set; }
    }
}
