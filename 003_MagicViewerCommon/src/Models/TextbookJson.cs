/*
 * Holds the catalogue of textbooks and curriculum contents, finds entries by BookId or Title, and
 * writes them back to JSON keyed by those same values.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class TextbookJson
    {
        public List<Textbook> Textbooks { get; set; }

        public List<CurriculumContent> Contents { get; set; }

        public Textbook GetTextbook(string bookId)
        {
            return Textbooks.Where(textbook => textbook.BookId == bookId).FirstOrDefault();
        }

        public CurriculumContent GetContent(string title)
        {
            return Contents.Where(content => content.Title == title).FirstOrDefault();
        }

        public override string ToString()
        {
            JObject json = new JObject();

            // "books" is always written, even when empty. A repeated BookId keeps only the last
            // entry.
            JObject textbookData = new JObject();
            foreach (Textbook textbook in Textbooks)
            {
                textbookData[textbook.BookId] = textbook.ToJson();
            }
            json["books"] = textbookData;

            // The "contents" key is omitted entirely when the list is empty, and repeated titles
            // collapse to the last one.
            if(Contents.Count > 0)
            {
                JObject curriculumContentJson = new JObject();
                foreach (var content in Contents)
                {
                    curriculumContentJson[content.Title] = content.ToJson();
                }
                json["contents"] = curriculumContentJson;
            }

            return json.ToString();
        }
    }
}
