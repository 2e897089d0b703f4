using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using ZenleNix.Helpers;

namespace ZenleNix
{
    /// <summary>
    /// The versions list: the latest version of each channel and where its package is.
    /// </summary>
    [DataContract]
    class LatestVersions
    {
        /// <summary>
        /// An https address, or the path of a local file; the VersionsAddress setting of the
        /// installer's config.
        /// </summary>
        public static string Address { get; set; } = ConfigurationManager.AppSettings["VersionsAddress"]
            ?? "https://downloads.example/files/versions.json";

        [DataMember(Name = "channels")]
        public List<ChannelInfo> Channels { get; set; }

        public static async Task<LatestVersions> Get()
        {
            string json;
            if (Address.StartsWith("https://"))
            {
                using (var client = new WebClient() { Encoding = Encoding.UTF8 })
                {
                    json = await client.DownloadStringTaskAsync(Address);
                }
            }
            else
            {
                json = File.ReadAllText(Address);
            }
            return Json.Deserialize<LatestVersions>(json);
        }

        /// <summary>
        /// Ignores case; null where the list has no such channel.
        /// </summary>
        public ChannelInfo GetChannel(string name)
        {
            return Channels?.FirstOrDefault(channel => string.Equals(channel.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [DataContract]
    class ChannelInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// The package's address: https or a local file, as IOHelpers.Download takes it.
        /// </summary>
        [DataMember(Name = "path")]
        public string Path { get; set; }
    }
}
