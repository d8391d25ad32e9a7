/*
 * Holds the installed state of one textbook as stored in the local DB JSON: book metadata, overall
 * installed and latest versions, and per-part version maps keyed by part id. An instance comes
 * either from a stored DB entry (CreateFromJson) or from a downloaded Textbook for a new install
 * (CreateFromTextbook). ShouldUpdate, GetPartUpdateList and IsOlderPartInstalled compare it with a
 * Textbook. The Update methods change it, and ToJson writes it back using the keys CreateFromJson
 * reads. Every version string passes through System.Version, so it must parse as one.
 */
using MagicViewerCommon.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class DBTextbook
    {
        public string BookId { get; set; }
        public string BookTitle { get; set; }
        public string DisplayTitle { get; set; }
        public string Curriculum { get; set; }
        public string Category { get; set; }
        public string Customer { get; set; }
        public string Type { get; set; }
        public bool NavimenuVisible { get; set; }

        // DBデータなのでexpを持つ
        // もしexpが空だったら最新のヴァージョンをインストールしていることが分かる
        // DBに保存するのは実際の有効期限です。
        public string Exp { get; set; }
        /// <summary>
        /// CreateFromTextbook leaves this empty, and CreateFromJson requires the product_ids array
        /// to be present.
        /// </summary>
        public List<string> ProductIds { get; set; }
        /// <summary>
        /// Overall installed version. ShouldUpdate compares it with Textbook.LatestVersion,
        /// IsOlderPartInstalled compares it with LatestVersion, and UpdateInstallVersion only ever
        /// raises it.
        /// </summary>
        public Version InstallVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string InstalledAt { get; set; }
        public string UpdatedAt { get; set; }

        // DBデータなのでDica専用項目を持つ

        public string DividedNum { get; set; }
        public Dictionary<string, string> DividedPart { get; set; }
        public Dictionary<string, string> DividedName { get; set; }
        /// <summary>
        /// Installed version string per part id. GetPartUpdateList and IsOlderPartInstalled only
        /// treat a part as outdated when it has an entry here.
        /// </summary>
        public Dictionary<string, string> DividedVer { get; set; }
        /// <summary>
        /// Newest known version string per part id. IsOlderPartInstalled reads this map for every
        /// part that has a DividedVer entry, so those keys must exist here too.
        /// </summary>
        public Dictionary<string, string> DividedLatestVer { get; set; }
        /// <summary>
        /// Ids of the parts actually held. It starts empty for a fresh install and is the list that
        /// HaveTargetPart and HaveAllPart search.
        /// </summary>
        public List<string> HavePart { get; set; }
        public string AdditionalOptionID { get; set; }
        public string RenkeiId { get; set; }
        public string ImgExtension { get; set; }

        public string FileName
        {
            get
            {
                // Uses the same naming as Textbook.FileName, so a DB entry and its textbook
                // resolve to the same file name.
                return BookId + "." + Config.TextbookFileExtension;
            }
        }

        /// <summary>
        /// 対象となるパートを保持しているか
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        public bool HaveTargetPart(string part)
        {
            // Exact string match against HavePart, which must not be null.
            return HavePart.Contains(part);
        }

        /// <summary>
        /// 全てのパートを保持しているか
        /// </summary>
        /// <param name="textbook"></param>
        /// <returns></returns>
        public bool HaveAllPart(Textbook textbook)
        {
            // Comparing parts across different books has no meaning, so a mismatched BookId throws
            // before any part is checked.
            if (this.BookId != textbook.BookId)
                throw new Exception("異なる教材です。：[" + BookId + "], [" + textbook.BookId + "]");

            // True when every key of the textbook's DividedPart is in HavePart; extra held parts
            // don't matter, and an empty DividedPart gives true. The textbook must have
            // DividedPart set, which happens only for part-carrying types.
            return textbook.DividedPart.Keys.All(part => HavePart.Contains(part));
        }

        /// <summary>
        /// 所持パートに最新ではないパートがあるか
        /// 教材の更新でのみ使われる
        /// </summary>
        /// <returns></returns>
        public bool IsOlderPartInstalled(List<string> partList)
        {
            // An overall version behind LatestVersion is enough, so the parts are not examined.
            // System.Version compares numerically, so 1.2 < 1.10.
            if (InstallVersion < LatestVersion)
                return true;

            // Counts the listed parts whose installed version is lower than their stored latest
            // version. Parts with no DividedVer entry count as not outdated.
            int updatedPartCount = partList.Where(part =>
             {
                 if (DividedVer.ContainsKey(part))
                 {
                     var dividedVer = new Version(DividedVer[part]);
                     var dividedLatestVer = new Version(DividedLatestVer[part]);
                     return dividedVer < dividedLatestVer;
                 }
                 else
                 {
                     return false;
                 }
             }).Count();

            return updatedPartCount > 0;
        }


        /// <summary>
        /// 更新が必要かどうか判定する
        /// </summary>
        /// <param name="textbook"></param>
        /// <returns></returns>
        public bool ShouldUpdate(Textbook textbook)
        {
            // 更新が必要な条件は２つよ。

            // １つめ：教材のバージョンが変わった
            if (InstallVersion < textbook.LatestVersion)
                return true;

            // ２つめ：教材のバージョンは同じだけど、所持しているパートにアプデが必要なのがある
            var partList = GetPartUpdateList(textbook);

            // 000は無視しないといけないのよね
            partList.Remove("000");

            // GetPartUpdateList always appends "000" and Remove drops only its first occurrence.
            // If DividedVer holds an outdated "000", the list contains two and one remains;
            // otherwise "000" is gone. The result is therefore true exactly when some installed
            // part is behind.
            return partList.Count > 0;
        }

        /// <summary>
        /// Returns the ids of installed parts whose version is below the textbook's latest, plus
        /// "000" at the end in every case. Example: DividedVer {"001":"1.0","002":"2.0"} and latest
        /// {"001":"1.1","002":"2.0"} give ["001","000"].
        /// </summary>
        public List<string> GetPartUpdateList(Textbook textbook)
        {
            return DividedVer
                .Where((current) =>
                {
                    if (textbook.DividedLatestVer.ContainsKey(current.Key))
                    {
                        var installedVersion = new Version(current.Value);
                        var latestVersion = new Version(textbook.DividedLatestVer[current.Key]);
                        return installedVersion < latestVersion; // current.valueが古い
                    }
                    else
                    {
                        // Parts the textbook does not list are never reported for update.
                        return false; // テレビブックオーサリングにしかないパートの場合もアップデートはしない
                    }
                })
                .Select(current => current.Key)
                .Concat(new[] { "000" }) // usercontentsが無視されてる問題があった
                .ToList()
                ;
        }


        /// <summary>
        /// divided_verを更新するメソッド
        /// 
        /// DB上のDividedVerと引数のdividedVerを更新する
        /// </summary>
        public void UpdateDividedVer(Dictionary<string, string> dividedVer, string part)
        {
            // Overwrites with no version comparison, unlike UpdateDividedLatestVer. part must be a
            // key of dividedVer, or the lookup throws KeyNotFoundException.
            if (this.DividedVer.ContainsKey(part))
                this.DividedVer[part] = dividedVer[part];
            else
                this.DividedVer.Add(part, dividedVer[part]);
        }

        /// <summary>
        /// divided_latest_verを更新するメソッド
        /// 
        /// DB上のDividedLatestVerと引数のdividedVerを更新する
        /// </summary>
        /// <param name="dividedVer"></param>
        /// <param name="part"></param>
        public void UpdateDividedLatestVer(Dictionary<string, string> dividedVer, string part)
        {
            if (this.DividedLatestVer.ContainsKey(part))
            {
                // Only raises the stored value. For example, stored "1.2" with incoming "1.1"
                // stays "1.2", and an equal version also leaves it unchanged.
                if (new Version(DividedLatestVer[part]) < new Version(dividedVer[part]))
                    DividedLatestVer[part] = dividedVer[part];
            }
            else
            {
                DividedLatestVer.Add(part, dividedVer[part]);
            }
        }

        /// <summary>
        /// install_versionを引数のversionで更新する
        /// </summary>
        /// <param name="version"></param>
        public void UpdateInstallVersion(Version version)
        {
            // Only raises the version. An equal, lower or null argument leaves the current value,
            // because Version's < operator returns false when comparing with null.
            if (this.InstallVersion < version)
                this.InstallVersion = version;
        }

        /// <summary>
        /// latest_versionを引数のversionで更新する
        /// </summary>
        /// <param name="version"></param>
        public void UpdateLatestVersion(Version version)
        {
            if (this.LatestVersion < version)
                this.LatestVersion = version;
        }

        /// <summary>
        /// json.First must be the object holding the fields, as when json is a JProperty whose
        /// value is that object. The keys product_ids, have_part, install_version and
        /// latest_version must be present or parsing throws. Other absent string keys become null,
        /// and the optional keys fall back to the defaults given.
        /// </summary>
        public static DBTextbook CreateFromJson(JToken json)
        {
            // namesaceにDBごとに書き込んでいるので
            // firstで取り出す
            json = json.First;
            List<string> productIds = new List<string>();
            foreach (JToken t in json["product_ids"])
            {
                productIds.Add(t.Value<string>());
            }

            return new DBTextbook
            {
                BookId = json.Value<string>("book_id"),
                BookTitle = json.Value<string>("book_title"),
                DisplayTitle = json.Value<string>("display_title"),
                Curriculum = json.Value<string>("curriculum"),
                Category = json.Value<string>("category"),
                Customer = json.Value<string>("customer"),
                Type = json.Value<string>("type"),
                NavimenuVisible = Utils.JTokenToOptionValue(json, "navimenu_visible", false), //トークンがない場合はここで指定したデフォルト値を使用する
                Exp = json.Value<string>("exp"),
                ProductIds = productIds,
                InstallVersion = new Version(json.Value<string>("install_version")),
                LatestVersion = new Version(json.Value<string>("latest_version")),
                InstalledAt = json.Value<string>("installed_at"),
                UpdatedAt = json.Value<string>("updated_at"),
                DividedNum = json.Value<string>("divided_num"),
                DividedPart = Utils.JTokensToDictionary(json["divided_part"]),
                DividedName = Utils.JTokensToDictionary(json["divided_name"]),
                DividedVer = Utils.JTokensToDictionary(json["divided_ver"]),
                DividedLatestVer = Utils.JTokensToDictionary(json["divided_latest_ver"]),
                AdditionalOptionID = Utils.JTokenToOptionValue(json, "additional_option_id", ""),   //トークンがない場合はここで指定したデフォルト値を使用する
                RenkeiId = Utils.JTokenToOptionValue(json, "renkei_id", ""),     //トークンがない場合はここで指定したデフォルト値を使用する
                ImgExtension = Utils.JTokenToOptionValue(json, "img_extension", "jpg"), //トークンがない場合はここで指定したデフォルト値を使用する
                HavePart = json["have_part"].ToObject<List<string>>()
            };
        }

        /// <summary>
        /// Builds the DB record for a fresh install. Both versions are set to the textbook's
        /// latest, and DividedVer and HavePart start empty, so no part counts as held until the
        /// caller adds it. DividedPart, DividedName and DividedLatestVer are the textbook's own
        /// dictionary instances, so UpdateDividedLatestVer also changes the textbook's map.
        /// InstalledAt and UpdatedAt stay null.
        /// </summary>
        public static DBTextbook CreateFromTextbook(Textbook textbook)
        {
            return new DBTextbook
            {
                BookId = textbook.BookId,
                BookTitle = textbook.BookTitle,
                DisplayTitle = textbook.DisplayTitle,
                Curriculum = textbook.Curriculum,
                Category = textbook.Category,
                Customer = textbook.Customer,
                Type = textbook.Type,
                NavimenuVisible = textbook.NavimenuVisible,
                Exp = "", // 呼び出し直後に入る
                ProductIds = new List<string>(), // 呼び出し直後に入る
                InstallVersion = textbook.LatestVersion,
                LatestVersion = textbook.LatestVersion,

                DividedNum = textbook.DividedNum,

                DividedPart = textbook.DividedPart,
                DividedName = textbook.DividedName,

                // divided_ver -> divided_latest_verを更新する
                DividedVer = new Dictionary<string, string>(),
                DividedLatestVer = textbook.DividedLatestVer,

                AdditionalOptionID = textbook.AdditionalOptionID,
                RenkeiId = textbook.RenkeiId,
                ImgExtension = textbook.ImgExtension,

                HavePart = new List<string>()
            };
        }

        /// <summary>
        /// DBで使われている形に変換する
        /// </summary>
        /// <returns></returns>
        public JToken ToJson()
        {
            // Writes the inner field object only, without the wrapping property that
            // CreateFromJson steps into through First. Null strings become JSON nulls.
            return new JObject
            {
                ["book_id"] = BookId,
                ["book_title"] = BookTitle,
                ["display_title"] = DisplayTitle,
                ["curriculum"] = Curriculum,
                ["category"] = Category,
                ["customer"] = Customer,
                ["type"] = Type,
                ["navimenu_visible"] = NavimenuVisible,
                ["additional_option_id"] = AdditionalOptionID,
                ["renkei_id"] = RenkeiId,
                ["img_extension"] = ImgExtension,
                ["exp"] = Exp,
                ["product_ids"] = Utils.ListToJArray(ProductIds),
                ["install_version"] = Utils.ToVersionString(InstallVersion),
                ["latest_version"] = Utils.ToVersionString(LatestVersion),
                ["installed_at"] = InstalledAt,
                ["updated_at"] = UpdatedAt,
                ["divided_num"] = DividedNum,
                ["divided_part"] = Utils.DictionaryToJObject(DividedPart),
                ["divided_name"] = Utils.DictionaryToJObject(DividedName),
                ["divided_ver"] = Utils.DictionaryToJObject(DividedVer),
                ["divided_latest_ver"] = Utils.DictionaryToJObject(DividedLatestVer),
                ["have_part"] = Utils.ListToJArray(HavePart)
            };
        }
    }
}
