/*
 * Holds a list of chapters and returns the first one whose BookId matches, or null when none does.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace MagicViewerCommon.Models
{
    public class ChaptersJson
    {
        public List<Chapter> Chapters { get; set; }

        public Chapter GetChapter(string bookId)
        {
            return this.Chapters.Where(chapter => chapter.BookId == bookId).FirstOrDefault();
        }
    }
}
