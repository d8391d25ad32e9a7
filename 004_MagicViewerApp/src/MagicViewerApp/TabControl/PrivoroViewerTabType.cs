namespace MagicViewerApp
{
    /// <summary>
    /// タブの種類
    /// </summary>
    public enum PrivoroViewerTabType
    {
        /// <summary>本棚タブ</summary>
        TAB_BOOKSHELF,
        /// <summary>教科書タブ（メインタブ）</summary>
        TAB_TEXTBOOK,
        /// <summary>サブタブ</summary>
        TAB_SUBTAB,
    }

    public static class PrivoroViewerTabTypeExtensions
    {
        /// <summary>
        /// JavaScript に渡すタブの種類の名前
        /// </summary>
        public static string GetName(this PrivoroViewerTabType tabType)
        {
            switch (tabType)
            {
                case PrivoroViewerTabType.TAB_TEXTBOOK:
                    return "main";
                case PrivoroViewerTabType.TAB_SUBTAB:
                    return "sub";
                default:
                    return "bookshelf";
            }
        }
    }
}
