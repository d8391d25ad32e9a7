/*
 * Parses a textbook.json description into a Textbook and writes it back out. Both factories read
 * the same fields and throw TextbookJsonFormatException for any absent required key. Type decides
 * which groups follow: "textbook", "other", "set" and "otherset" need the part maps, and
 * "contentsbook", "set" and "otherset" need the contents maps, so the set types carry both.
 * CreateFromJson first steps into the token's first child, while CreateFromChapterJson reads the
 * fields from the token it is given. ToJson writes the groups under the same type rules, and
 * ContainsContentPart checks content numbers against ContentsList.
 */
using MagicViewerCommon.Exceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class Textbook
    {
        public string BookId { get; set; }
        public string BookTitle { get; set; }
        public string DisplayTitle { get; set; }
        public string Curriculum { get; set; }
        public string Category { get; set; }
        public string Customer { get; set; }
        public string Type { get; set; }
        public bool NavimenuVisible { get; set; }
        /// <summary>
        /// Parsed with System.Version, so a latest_version that isn't a valid version string throws
        /// during parsing.
        /// </summary>
        public Version LatestVersion { get; set; }
        public string DividedNum { get; set; }
        public string AdditionalOptionID { get; set; }
        public string RenkeiId { get; set; }
        public string ImgExtension { get; set; }

        // 教材の部分
        public Dictionary<string, string> DividedPart { get; set; }
        public Dictionary<string, string> DividedName { get; set; }
        /// <summary>
        /// Latest version string per part id. DBTextbook compares its installed DividedVer entries
        /// against this map.
        /// </summary>
        public Dictionary<string, string> DividedLatestVer { get; set; }

        // 演習問題集の部分
        public Dictionary<string, string> ContentsList { get; set; }
        /// <summary>
        /// Set only for the contents-carrying types; for other types it stays null.
        /// </summary>
        public Dictionary<string, string> ContentsName { get; set; }
        /// <summary>
        /// Maps a part id to a comma-separated list of content numbers that are meant to be keys of
        /// ContentsList.
        /// </summary>
        public Dictionary<string, string> ContentsPart { get; set; }

        public string FileName
        {
            get
            {
                return BookId + "." + Config.TextbookFileExtension;
            }
        }

        /// <summary>
        /// Only an absent key throws. A key present with a JSON null passes the check and yields
        /// null, and for latest_version that null then makes new Version throw
        /// ArgumentNullException.
        /// </summary>
        public static string ToRequiredValue(JToken json, string name)
        {
            if (json[name] == null)
            {
                throw new TextbookJsonFormatException("textbook.jsonに " + name + " が存在しません。");
            }

            return json.Value<string>(name);
        }

        /// <summary>
        /// Applies the same presence check as ToRequiredValue, then converts the value with
        /// ToDictionary.
        /// </summary>
        public static Dictionary<string, string> ToRequiredDictionary(JToken json, string name)
        {
            if (json[name] == null)
            {
                throw new TextbookJsonFormatException("textbook.jsonに " + name + " が存在しません。");
            }

            return ToDictionary(json[name]);
        }

        /// <summary>
        /// Array items get index keys, so ["a","b"] becomes {"0":"a","1":"b"}. Object properties
        /// keep their names, so {"001":"x"} becomes {"001":"x"}. A null input gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(IJEnumerable<JToken> tokens)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            if (tokens == null)
            {
                return dict;
            }

            int index = 0;
            foreach (var token in tokens)
            {
                // The counter advances only for plain values, so keys stay consecutive even if
                // other token kinds are mixed in and skipped.
                if (token.GetType().Name == "JValue")
                {
                    dict.Add(index.ToString(), token.ToString());
                    index++;
                }
                if (token.GetType().Name == "JProperty")
                {
                    JProperty prop = token as JProperty;
                    // A nested object or array value is stored as its JSON text; a plain string is
                    // stored without quotes.
                    dict.Add(prop.Name, prop.Value.ToString());
                }
            }

            return dict;
        }

        public bool ContainsContentPart(string part)
        {
            if (!ContentsPart.ContainsKey(part))
                return false;

            // The split has no trimming, so "1, 2" yields " 2", which matches no key "2". Example:
            // ContentsPart {"p":"1,2"} with ContentsList keys "1" and "2" gives true, and it gives
            // false if either key is absent. ContentsPart must be set, so call this only for
            // contents types.
            return ContentsPart[part].Split(',').All(number => ContainsContent(number));
        }

        public bool ContainsContent(string number)
        {
            return ContentsList.ContainsKey(number);
        }

        public string GetContentTitleByNumber(string number)
        {
            // Throws KeyNotFoundException for an unknown number; check with ContainsContent first.
            return ContentsList[number];
        }

        /// <summary>
        /// A Type outside the listed values writes neither the part group nor the contents group.
        /// The result is the bare field object, so reading it with CreateFromJson needs it nested
        /// under one property first.
        /// </summary>
        public JObject ToJson()
        {
            JObject json = new JObject();

            json["book_id"] = BookId;
            json["book_title"] = BookTitle;
            json["display_title"] = DisplayTitle;
            json["curriculum"] = Curriculum;
            json["category"] = Category;
            json["customer"] = Customer;
            json["type"] = Type;
            json["navimenu_visible"] = NavimenuVisible;
            json["latest_version"] = Utils.ToVersionString(LatestVersion);
            json["divided_num"] = DividedNum;
            json["divided_name"] = Utils.DictionaryToJObject(DividedName);
            json["additional_option_id"] = AdditionalOptionID;
            json["renkei_id"] = RenkeiId;
            json["img_extension"] = ImgExtension;

            // 教材の場合
            if (Type == "textbook" || Type == "other" || Type == "set" || Type == "otherset")
            {
                json["divided_part"] = Utils.DictionaryToJObject(DividedPart);
                json["divided_latest_ver"] = Utils.DictionaryToJObject(DividedLatestVer);
            }

            // 演習問題集の場合
            if (Type == "contentsbook" || Type == "set" || Type == "otherset")
            {
                json["contents_list"] = Utils.DictionaryToJObject(ContentsList);
                json["contents_name"] = Utils.DictionaryToJObject(ContentsName);
                json["contents_part"] = Utils.DictionaryToJObject(ContentsPart);
            }

            return json;
        }

        /// <summary>
        /// textbook.jsonファイルの内容からインスタンスを生成する
        /// </summary>
        /// <param name="json">textbook.jsonファイルの内容</param>
        /// <returns></returns>
        public static Textbook CreateFromJson(JToken json)
        {
            // 最初の要素の中身を取り出す
            json = json.First;

            // json.First must be the object holding the fields, as when json is a JProperty whose
            // value is that object. The required reads run in initializer order, so the first
            // absent key decides which exception message appears.
            Textbook textbook = new Textbook
            {
                BookId = ToRequiredValue(json, "book_id"),
                BookTitle = ToRequiredValue(json, "book_title"),
                DisplayTitle = ToRequiredValue(json, "display_title"),
                Curriculum = ToRequiredValue(json, "curriculum"),
                Category = ToRequiredValue(json, "category"),
                Customer = ToRequiredValue(json, "customer"),
                Type = ToRequiredValue(json, "type"),
                NavimenuVisible = Utils.JTokenToOptionValue(json, "navimenu_visible", false), //トークンがない場合はここで指定したデフォルト値を使用する
                LatestVersion = new Version(ToRequiredValue(json, "latest_version")),
                DividedNum = ToRequiredValue(json, "divided_num"),
                DividedName = ToRequiredDictionary(json, "divided_name"),
                AdditionalOptionID = Utils.JTokenToOptionValue(json, "additional_option_id", ""),   //トークンがない場合はここで指定したデフォルト値を使用する
                RenkeiId = Utils.JTokenToOptionValue(json, "renkei_id", ""),     //トークンがない場合はここで指定したデフォルト値を使用する
                ImgExtension = Utils.JTokenToOptionValue(json, "img_extension", "jpg") //トークンがない場合はここで指定したデフォルト値を使用する
            };

            // 教材の場合
            if (textbook.Type == "textbook" || textbook.Type == "other" || textbook.Type == "set" || textbook.Type == "otherset")
            {
                // Only the part-carrying types reach here; for "contentsbook" these maps stay
                // null.
                textbook.DividedPart = ToRequiredDictionary(json, "divided_part");
                textbook.DividedLatestVer = ToRequiredDictionary(json, "divided_latest_ver");
            }

            // "contentsbook" -> 演習問題集 ("otherset" -> 教材セットと演習問題セット混合）
            if (textbook.Type == "contentsbook" || textbook.Type == "set" || textbook.Type == "otherset")
            {
                // A type matching neither branch leaves both the part maps and the contents maps
                // null.
                textbook.ContentsList = ToRequiredDictionary(json, "contents_list");
                textbook.ContentsName = ToRequiredDictionary(json, "contents_name");
                textbook.ContentsPart = ToRequiredDictionary(json, "contents_part");
            }

            return textbook;
        }

        /// <summary>
        /// Reads the same fields as CreateFromJson, but from json itself instead of its first
        /// child.
        /// </summary>
        public static Textbook CreateFromChapterJson(JToken json)
        {
            Textbook textbook = new Textbook
            {
                BookId = ToRequiredValue(json, "book_id"),
                BookTitle = ToRequiredValue(json, "book_title"),
                DisplayTitle = ToRequiredValue(json, "display_title"),
                Curriculum = ToRequiredValue(json, "curriculum"),
                Category = ToRequiredValue(json, "category"),
                Customer = ToRequiredValue(json, "customer"),
                Type = ToRequiredValue(json, "type"),
                NavimenuVisible = Utils.JTokenToOptionValue(json, "navimenu_visible", false), //トークンがない場合はここで指定したデフォルト値を使用する
                LatestVersion = new Version(ToRequiredValue(json, "latest_version")),
                DividedNum = ToRequiredValue(json, "divided_num"),
                DividedName = ToRequiredDictionary(json, "divided_name"),
                AdditionalOptionID = Utils.JTokenToOptionValue(json, "additional_option_id", ""),   //トークンがない場合はここで指定したデフォルト値を使用する
                RenkeiId = Utils.JTokenToOptionValue(json, "renkei_id", ""),     //トークンがない場合はここで指定したデフォルト値を使用する
                ImgExtension = Utils.JTokenToOptionValue(json, "img_extension", "jpg") //トークンがない場合はここで指定したデフォルト値を使用する
            };

            // 教材の場合
            if (textbook.Type == "textbook" || textbook.Type == "other" || textbook.Type == "set" || textbook.Type == "otherset")
            {
                textbook.DividedPart = ToRequiredDictionary(json, "divided_part");
                textbook.DividedLatestVer = ToRequiredDictionary(json, "divided_latest_ver");
            }

            // 演習問題集の場合
            if (textbook.Type == "contentsbook" || textbook.Type == "set" || textbook.Type == "otherset")
            {
                textbook.ContentsList = ToRequiredDictionary(json, "contents_list");
                textbook.ContentsName = ToRequiredDictionary(json, "contents_name");
                textbook.ContentsPart = ToRequiredDictionary(json, "contents_part");
            }

            return textbook;
        }
    }
}
