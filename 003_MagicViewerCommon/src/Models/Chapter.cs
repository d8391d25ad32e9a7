namespace MagicViewerCommon.Models
{
    /// <summary>
    /// 章（チャプター）情報
    /// </summary>
    public class Chapter
    {
        /// <summary>
        /// Only the book id is held for a chapter.
        /// </summary>
        public string BookId { get; set; }
    }
}
