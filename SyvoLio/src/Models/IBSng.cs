/*
 * Holds a username and password, read from lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace SyvoLio.Models
{
    public class IBSng
    {
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
