/*
 * Keeps the record of installed textbooks and contents books and compares it with a TextbookJson
 * catalogue to decide what to install or update. Queries branch on each catalogue entry's Type:
 * "textbook" and "other" look in DBTextbooks, "contentsbook" looks in DBContentsBooks, and
 * "set"/"otherset" consult DBTextbooks and, for update checks, both lists. Add and Remove change
 * only the in-memory lists, so SaveToFile has to follow to write the JSON from ToString to the
 * configured path.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class DBTextbooksJson
    {
        /// <summary>
        /// インストールされているDB教科書・教材リスト
        /// </summary>
        public List<DBTextbook> DBTextbooks { get; set; }
        /// <summary>
        /// Contents-book records, kept apart from DBTextbooks and written under the "contentsbooks"
        /// key.
        /// </summary>
        public List<DBContentsBook> DBContentsBooks { get; set; }

        /// <summary>
        /// 指定された製品IDがインストールされているかどうかを返す
        /// </summary>
        public bool IsProductInstalled(string productId)
        {
            // True when any record in either list names productId among its ProductIds. Both lists
            // must be non-null.
            return
                DBTextbooks.Any(dbTextbook => dbTextbook.ProductIds.Any(id => id == productId)) ||
                DBContentsBooks.Any(dbContentsBook => dbContentsBook.ProductIds.Any(id => id == productId));
        }

        /// <summary>
        /// DB教科書と教材のうち、すでにインストールされているものを返す
        /// </summary>
        public DBTextbook GetInstalledDBTextbook(string bookId)
        {
            // A record whose HavePart is empty counts as not installed. The first matching record
            // that owns at least one part is returned, or null when there is none.
            return DBTextbooks.Where(textbook => textbook.BookId == bookId && textbook.HavePart.Count > 0).FirstOrDefault();
        }

        public DBContentsBook GetInstalledDBContentsBook(string bookId)
        {
            // Same rule as GetInstalledDBTextbook: a record with an empty HavePart is skipped.
            return DBContentsBooks.Where(contentsBook => contentsBook.BookId == bookId && contentsBook.HavePart.Count > 0).FirstOrDefault();
        }

        /// <summary>
        /// DB教科書のインストール対象リストを返す
        /// </summary>
        public List<Textbook> GetInstallTargets(TextbookJson textbookJson)
        {
            // An entry is kept as a target when no installed record exists for it, or when
            // HaveAllPart reports that the record lacks something the catalogue entry has.
            var foundTextbooks = textbookJson.Textbooks.Where(textbook =>
            {
                DBTextbook dbTextbook;
                DBContentsBook dbContentsBook;

                // Types are compared as exact lowercase strings. Any other value falls through to
                // return true, so unrecognised types are always listed as install targets.
                switch (textbook.Type)
                {
                    case "textbook":
                    case "other":
                        dbTextbook = GetInstalledDBTextbook(textbook.BookId);
                        if (dbTextbook == null)
                        {
                            return true;
                        }
                        return !dbTextbook.HaveAllPart(textbook);

                    case "contentsbook":
                        dbContentsBook = GetInstalledDBContentsBook(textbook.BookId);
                        if (dbContentsBook == null)
                        {
                            return true;
                        }
                        return !dbContentsBook.HaveAllPart(textbook);

                    // When listing install targets, set types are looked up only among
                    // DBTextbooks.
                    case "set":
                    case "otherset":
                        var dbSetTextbook = GetInstalledDBTextbook(textbook.BookId);
                        if (dbSetTextbook == null)
                        {
                            return true;
                        }
                        return !dbSetTextbook.HaveAllPart(textbook);
                }

                return true;
            });

            return foundTextbooks.ToList();
        }

        public List<string> GetContentsUpdatePartList(TextbookJson textbookJson, Textbook textbook)
        {
            // Uses the installed-only lookup, so it returns null, not an empty list, when there is
            // no record with parts.
            var contentsBook = GetInstalledDBContentsBook(textbook.BookId);
            if (contentsBook == null)
            {
                return null;
            }

            return contentsBook.GetPartUpdateList(textbookJson, textbook);
        }

        public List<string> GetPartUpdateList(TextbookJson textbookJson, Textbook textbook)
        {
            // Unlike the GetInstalled lookups, records here are found by BookId alone, so a record
            // with an empty HavePart still takes part.
            switch (textbook.Type)
            {
                case "textbook":
                case "other":
                    var dbTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    if (dbTextbook != null)
                    {
                        return dbTextbook.GetPartUpdateList(textbook);
                    }
                    break;

                case "contentsbook":
                    var dbContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    if (dbContentsBook != null)
                    {
                        return dbContentsBook.GetPartUpdateList(textbookJson, textbook);
                    }
                    break;

                case "set":
                case "otherset":
                    var dbSetTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    // For sets, the parts reported by the textbook record and by the contents
                    // record are merged. Lists ["a","b"] and ["b","c"] give ["a","b","c"] after
                    // Distinct.
                    var partList = new List<string>();
                    if (dbSetTextbook != null)
                    {
                        partList = dbSetTextbook.GetPartUpdateList(textbook);
                    }
                    var dbSetContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    if (dbSetContentsBook != null)
                    {
                        partList.AddRange(dbSetContentsBook.GetPartUpdateList(textbookJson, textbook));
                        return partList.Distinct().ToList();
                    }
                    // Reached when only the textbook record exists, or neither. In that case no
                    // de-duplication is applied, and an empty list is returned when neither record
                    // exists.
                    return partList;
            }

            // Unrecognised types and records that are missing give an empty list, not null.
            return new List<string>();
        }

        /// <summary>
        /// DB教科書のパートを更新すべきか判定する
        /// </summary>
        public bool ShouldUpdate(TextbookJson textbookJson, Textbook textbook)
        {
            // A missing record means no update. For sets, the textbook record is asked first and
            // the contents record only if the textbook record says no.
            switch (textbook.Type)
            {
                case "textbook":
                case "other":
                    var dbTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    if (dbTextbook == null)
                    {
                        return false;
                    }
                    return dbTextbook.ShouldUpdate(textbook);

                case "contentsbook":
                    var dbContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    if (dbContentsBook == null)
                    {
                        return false;
                    }
                    return dbContentsBook.ShouldUpdate(textbookJson, textbook);

                case "set":
                case "otherset":
                    var dbSetTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    if (dbSetTextbook != null && dbSetTextbook.ShouldUpdate(textbook))
                    {
                        return true;
                    }
                    var dbSetContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    return dbSetContentsBook != null && dbSetContentsBook.ShouldUpdate(textbookJson, textbook);
            }

            return false;
        }

        public bool IsOlderPartInstalled(Textbook textbook, List<string> partList)
        {
            // Follows the same dispatch as ShouldUpdate. A missing record returns false, and sets
            // report true when either record has an older part installed.
            switch (textbook.Type)
            {
                case "textbook":
                case "other":
                    var dbTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    if (dbTextbook == null)
                    {
                        return false;
                    }
                    return dbTextbook.IsOlderPartInstalled(partList);

                case "contentsbook":
                    var dbContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    if (dbContentsBook == null)
                    {
                        return false;
                    }
                    return dbContentsBook.IsOlderPartInstalled(partList);

                case "set":
                case "otherset":
                    var dbSetTextbook = DBTextbooks.FirstOrDefault(dt => dt.BookId == textbook.BookId);
                    if (dbSetTextbook != null && dbSetTextbook.IsOlderPartInstalled(partList))
                    {
                        return true;
                    }
                    var dbSetContentsBook = DBContentsBooks.FirstOrDefault(dc => dc.BookId == textbook.BookId);
                    return dbSetContentsBook != null && dbSetContentsBook.IsOlderPartInstalled(partList);
            }

            return false;
        }

        public bool HaveAllContentsPart(Textbook textbook)
        {
            var dbContentsBook = GetInstalledDBContentsBook(textbook.BookId);

            if (dbContentsBook == null)
            {
                return false;
            }

            // Only contents parts with a non-empty value are required. With ContentsPart
            // {"p1":"x","p2":""}, only "p1" must be in HavePart. When nothing is required the
            // result is true, provided an installed record exists.
            return textbook.ContentsPart.Where(contents => !string.IsNullOrEmpty(contents.Value)).Select(contents => contents.Key).All(part => dbContentsBook.HavePart.Contains(part));
        }

        /// <summary>
        /// DB教科書と教材をDB教材のリストに追加する
        /// </summary>
        public void AddDBTextbook(DBTextbook textbook)
        {
            // No duplicate check is made. ToString keys records by BookId, so a later record with
            // the same BookId replaces the earlier one in the saved JSON.
            DBTextbooks.Add(textbook);
        }

        public void AddDBContentsBook(DBContentsBook contentsBook)
        {
            DBContentsBooks.Add(contentsBook);
        }

        public bool RemoveDBTextbook(DBTextbook dbTextbook)
        {
            // Returns false when the record is not in the list.
            return DBTextbooks.Remove(dbTextbook);
        }

        public bool RemoveDBContentsBook(DBContentsBook dbContentsBook)
        {
            return DBContentsBooks.Remove(dbContentsBook);
        }

        public void SaveToFile()
        {
            // Overwrites the whole file with the current state.
            File.WriteAllText(Config.DBTextbooksJsonFilePath, this.ToString());
        }

        /// <summary>
        /// JSONに変換する
        /// </summary>
        public override string ToString()
        {
            // Produces {"textbooks": {BookId: ...}, "contentsbooks": {BookId: ...}}.
            JObject json = new JObject();

            JObject dbTextbookData = new JObject();
            foreach (DBTextbook textbook in DBTextbooks)
            {
                dbTextbookData[textbook.BookId] = textbook.ToJson();
            }
            json["textbooks"] = dbTextbookData;

            JObject dbContentsBookData = new JObject();
            foreach (DBContentsBook contentsBook in DBContentsBooks)
            {
                dbContentsBookData[contentsBook.BookId] = contentsBook.ToJson();
            }
            json["contentsbooks"] = dbContentsBookData;

            return json.ToString();
        }
    }
}
