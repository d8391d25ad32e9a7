using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// contents_[curriculum名].jsonの"contents"の１件（{タイトル}:{データ}）
    /// </summary>
    public class DBCurriculumContent
    {
        public string Title { get; set; }
        public Version InstallVersion { get; set; }
        public Version LatestVersion { get; set; }

        /// <summary>
        /// このコンテンツを使っている教材のID
        /// </summary>
        public List<string> ParentBooks { get; set; }

        public void UpdateInstallVersion(Version version)
        {
            if (this.InstallVersion < version)
                this.InstallVersion = version;
        }

        public void UpdateLatestVersion(Version version)
        {
            if (this.LatestVersion < version)
                this.LatestVersion = version;
        }

        public void AddParentBook(string bookId)
        {
            if (!ParentBooks.Contains(bookId))
                ParentBooks.Add(bookId);
        }

        public JToken ToJson()
        {
            return new JObject
            {
                ["install_version"] = Utils.ToVersionString(InstallVersion),
                ["latest_version"] = Utils.ToVersionString(LatestVersion),
                ["parent_books"] = Utils.ListToJArray(ParentBooks)
            };
        }

        public static DBCurriculumContent CreateFromJson(JToken json)
        {
            var data = json.First;
            return new DBCurriculumContent
            {
                Title = (json as JProperty).Name,
                InstallVersion = new Version(data.Value<string>("install_version")),
                LatestVersion = new Version(data.Value<string>("latest_version")),
                ParentBooks = data["parent_books"].ToObject<List<string>>()
            };
        }
    }
}
