/*
 * Keeps one curriculum's list of content entries and writes them to a JSON file in the application
 * DB folder, named after the curriculum. GetDBCurriculumContent and RemoveDBCurriculumContent work
 * only on the in-memory list. SaveToFile writes the output of ToString, which puts each entry's
 * ToJson under its title inside one top-level "contents" object. DBCurriculumContents must be set
 * before any method is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MagicViewerCommon.Models
{
    /// <summary>
    /// 
    /// 問題集本体のKSJ/contentsdefault/contents_[curriculum名].jsonファイルの内容からなるクラス。
    /// 
    /// </summary>
    public class DBContentsJson
    {
        public string Curriculum { get; set; }                  // 課程(curri_a or curri_b or svm or kbn)
        public List<DBCurriculumContent> DBCurriculumContents { get; set; }  // 'Contents'( {タイトル}:{データ} )
        /// <summary>
        /// Built from Curriculum on every read; for example, Curriculum "svm" gives
        /// "contents_svm.json".
        /// </summary>
        public string FileName { get { return "contents_" + Curriculum + ".json"; } }

        /// <summary>
        /// 指定したタイトルのCurriculumContentを返す。
        /// </summary>
        /// <param name="title">問題集名</param>
        /// <returns>CurriculumContent (null = 指定したタイトルが存在しなかったとき)</returns>
        public DBCurriculumContent GetDBCurriculumContent(string title)
        {
            // Compares titles by exact string equality and returns only the first match, or null
            // when no title matches.
            return DBCurriculumContents.Where(content => content.Title == title).FirstOrDefault();
        }

        /// <summary>
        /// 渡したCurriculumContentを丸ごと削除する。
        /// </summary>
        /// <param name="content">CurriculumContent</param>
        /// <returns>削除できたらtrue、失敗・CurriculumContentが存在しないなどでできなかった場合false</returns>
        public bool RemoveDBCurriculumContent(DBCurriculumContent content)
        {
            // Removes at most one occurrence and returns false when the entry is not in the list.
            return DBCurriculumContents.Remove(content);
        }

        /// <summary>
        /// 情報を基にKSJ/contentsdefault/contents_[curriculum名].jsonファイルを作成する。
        /// </summary>
        public void SaveToFile()
        {
            // Replaces any existing file at that path with the JSON text from ToString.
            File.WriteAllText(Path.Combine(Config.AppDBPath, FileName), ToString());
        }

        /// <summary>
        /// DBの情報をjsonファイルの内容にします
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            JObject all = new JObject();

            JObject contentsTitleAndData = new JObject();
            foreach (DBCurriculumContent curriculumContent in DBCurriculumContents)
            {
                // Setting by indexer means a later entry with the same Title overwrites an earlier
                // one, so only the last of any duplicate titles reaches the file.
                contentsTitleAndData[curriculumContent.Title] = curriculumContent.ToJson();
            }

            all["contents"] = contentsTitleAndData;

            // JObject.ToString produces indented JSON text.
            return all.ToString();
        }
    }
}
