using MagicViewerCommon.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// DBtextbooks.jsonの"contentsbooks"の１件（単元付き連携コンテンツ集）
    /// コンテンツ自体のバージョンは contents_[curriculum名].json にある
    /// </summary>
    public class DBContentsBook
    {
        public string BookId { get; set; }
        public string BookTitle { get; set; }
        public string DisplayTitle { get; set; }
        public string Curriculum { get; set; }

        // 空文字は無期限
        public string Exp { get; set; }
        public List<string> ProductIds { get; set; }
        public Version InstallVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string InstalledAt { get; set; }
        public string UpdatedAt { get; set; }

        public Dictionary<string, string> DividedName { get; set; }
        // 番号 -> コンテンツのタイトル
        public Dictionary<string, string> ContentsList { get; set; }
        public Dictionary<string, string> ContentsName { get; set; }
        // パート -> "1,2,…"（コンテンツの番号）
        public Dictionary<string, string> ContentsPart { get; set; }
        public List<string> HavePart { get; set; }

        /// <summary>
        /// 全てのパートを保持しているか
        /// </summary>
        public bool HaveAllPart(Textbook textbook)
        {
            // Comparing parts across different books would be meaningless, so a mismatch throws.
            if (this.BookId != textbook.BookId)
                throw new Exception("異なる教材です。：[" + BookId + "], [" + textbook.BookId + "]");

            // A textbook with no parts always returns true.
            return textbook.ContentsPart.Keys.All(part => HavePart.Contains(part));
        }

        public string GetTitleByNumber(string number)
        {
            // An unknown number throws KeyNotFoundException.
            return ContentsList[number];
        }

        /// <summary>
        /// パートに含まれるコンテンツのタイトル
        /// </summary>
        private IEnumerable<string> GetPartTitles(Dictionary<string, string> contentsPart, Dictionary<string, string> contentsList, string part)
        {
            // A missing or empty part yields no titles.
            if (!contentsPart.ContainsKey(part) || string.IsNullOrEmpty(contentsPart[part]))
                return Enumerable.Empty<string>();

            // Unknown numbers are skipped. "1,2,5" with list {1,2} gives two titles.
            return contentsPart[part].Split(',').Where(number => contentsList.ContainsKey(number)).Select(number => contentsList[number]);
        }

        /// <summary>
        /// 所持パートに最新ではないコンテンツがあるか
        /// </summary>
        public bool IsOlderPartInstalled(List<string> partList)
        {
            // An older book version answers early without loading the contents file.
            if (InstallVersion < LatestVersion)
                return true;

            var dbContentsJson = new TextbookService().LoadDBContentsJson(Curriculum);
            return partList.SelectMany(part => GetPartTitles(ContentsPart, ContentsList, part)).Any(title =>
            {
                var content = dbContentsJson.GetDBCurriculumContent(title);
                // Contents absent from the installed contents JSON do not count as older.
                return content != null && content.InstallVersion < content.LatestVersion;
            });
        }

        /// <summary>
        /// 更新が必要かどうか判定する
        /// </summary>
        public bool ShouldUpdate(TextbookJson textbookJson, Textbook textbook)
        {
            if (InstallVersion < textbook.LatestVersion)
                return true;

            var partList = GetPartUpdateList(textbookJson, textbook);
            // "000" is always appended, so it is removed first. Otherwise the count would never be
            // 0.
            partList.Remove("000");
            return partList.Count > 0;
        }

        /// <summary>
        /// 所持パートのうち、インストール済みより新しいコンテンツを含むパート（最後に必ず"000"）
        /// </summary>
        public List<string> GetPartUpdateList(TextbookJson textbookJson, Textbook textbook)
        {
            var dbContentsJson = new TextbookService().LoadDBContentsJson(Curriculum);
            return HavePart
                .Where(part => GetPartTitles(textbook.ContentsPart, textbook.ContentsList, part).Any(title =>
                {
                    var content = textbookJson.GetContent(title);
                    if (content == null)
                        return false;
                    var installed = dbContentsJson.GetDBCurriculumContent(title);
                    // Content missing from textbook.json is ignored. Content never installed
                    // counts as needing an update.
                    return installed == null || installed.InstallVersion < content.LatestVersion;
                }))
                .Concat(new[] { "000" })
                .ToList();
        }

        public void UpdateInstallVersion(Version version)
        {
            // Versions only move up. A lower or equal version leaves the value unchanged.
            if (this.InstallVersion < version)
                this.InstallVersion = version;
        }

        public void UpdateLatestVersion(Version version)
        {
            if (this.LatestVersion < version)
                this.LatestVersion = version;
        }

        public static DBContentsBook CreateFromJson(JToken json)
        {
            // The token is a property, and its value holds the fields. A missing "product_ids" or
            // "have_part" throws.
            json = json.First;
            return new DBContentsBook
            {
                BookId = json.Value<string>("book_id"),
                BookTitle = json.Value<string>("book_title"),
                DisplayTitle = json.Value<string>("display_title"),
                Curriculum = json.Value<string>("curriculum"),
                Exp = json.Value<string>("exp"),
                ProductIds = json["product_ids"].ToObject<List<string>>(),
                InstallVersion = new Version(json.Value<string>("install_version")),
                LatestVersion = new Version(json.Value<string>("latest_version")),
                InstalledAt = json.Value<string>("installed_at"),
                UpdatedAt = json.Value<string>("updated_at"),
                DividedName = Utils.JTokensToDictionary(json["divided_name"]),
                ContentsList = Utils.JTokensToDictionary(json["contents_list"]),
                ContentsName = Utils.JTokensToDictionary(json["contents_name"]),
                ContentsPart = Utils.JTokensToDictionary(json["contents_part"]),
                HavePart = json["have_part"].ToObject<List<string>>()
            };
        }

        public static DBContentsBook CreateFromTextbook(Textbook textbook)
        {
            // The dictionaries are the textbook's own instances, so editing one changes the other.
            // InstalledAt and UpdatedAt stay null.
            return new DBContentsBook
            {
                BookId = textbook.BookId,
                BookTitle = textbook.BookTitle,
                DisplayTitle = textbook.DisplayTitle,
                Curriculum = textbook.Curriculum,
                Exp = "", // 呼び出し直後に入る
                ProductIds = new List<string>(), // 呼び出し直後に入る
                InstallVersion = textbook.LatestVersion,
                LatestVersion = textbook.LatestVersion,
                DividedName = textbook.DividedName,
                ContentsList = textbook.ContentsList,
                ContentsName = textbook.ContentsName,
                ContentsPart = textbook.ContentsPart,
                HavePart = new List<string>()
            };
        }

        public JToken ToJson()
        {
            // Null InstalledAt or UpdatedAt is written as a JSON null.
            return new JObject
            {
                ["book_id"] = BookId,
                ["book_title"] = BookTitle,
                ["display_title"] = DisplayTitle,
                ["curriculum"] = Curriculum,
                ["exp"] = Exp,
                ["product_ids"] = Utils.ListToJArray(ProductIds),
                ["install_version"] = Utils.ToVersionString(InstallVersion),
                ["latest_version"] = Utils.ToVersionString(LatestVersion),
                ["installed_at"] = InstalledAt,
                ["updated_at"] = UpdatedAt,
                ["divided_name"] = Utils.DictionaryToJObject(DividedName),
                ["contents_list"] = Utils.DictionaryToJObject(ContentsList),
                ["contents_name"] = Utils.DictionaryToJObject(ContentsName),
                ["contents_part"] = Utils.DictionaryToJObject(ContentsPart),
                ["have_part"] = Utils.ListToJArray(HavePart)
            };
        }
    }
}
