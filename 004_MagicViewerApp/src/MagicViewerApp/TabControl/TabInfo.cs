namespace MagicViewerApp.TabControl
{
    /// <summary>
    /// タブに表示しているページの情報
    /// </summary>
    public class TabInfo
    {
        public string TabName { get; set; }
        public string BookName { get; set; }
        public string Url { get; set; }
        public string IconPath { get; set; }
        /// <summary>
        /// JSON か文字列
        /// </summary>
        public string Option { get; set; }
        /// <summary>
        /// ページが onTabSelecting を定義しているか
        /// </summary>
        public bool HasTabSelectingEvent { get; set; }
    }
}
