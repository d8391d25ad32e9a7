using System;
using Newtonsoft.Json.Linq;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// textbook.jsonの"contents"の１件（{タイトル}:{データ}）
    /// </summary>
    public class CurriculumContent
    {
        public string Title { get; set; }
        public Version LatestVersion { get; set; }

        public JToken ToJson()
        {
            // Only the value object is written. The caller supplies the title as the property
            // name.
            return new JObject
            {
                ["latest_version"] = Utils.ToVersionString(LatestVersion)
            };
        }

        /// <summary>
        /// json must be a JProperty whose value holds "latest_version", for example "1.2.0".
        /// </summary>
        public static CurriculumContent CreateFromJson(JToken json)
        {
            return new CurriculumContent
            {
                Title = (json as JProperty).Name,
                LatestVersion = new Version(json.First.Value<string>("latest_version"))
            };
        }
    }
}
