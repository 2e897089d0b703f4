using System.IO;
using System.Runtime.Serialization;
using ZenleNix.Helpers;

namespace ZenleNix
{
    /// <summary>
    /// The index that an app package carries at its root, index.json.
    /// </summary>
    [DataContract]
    public class AppFilesInfo
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Null where the folder holds no index.
        /// </summary>
        public static AppFilesInfo FromFolder(string folder)
        {
            var indexPath = Path.Combine(folder, "index.json");
            return File.Exists(indexPath) ? Json.Deserialize<AppFilesInfo>(File.ReadAllText(indexPath)) : null;
        }
    }
}
