namespace MagicViewerCommon.UserControls
{
    /// <summary>
    /// 単元一覧パネルの状態（スクロール中かどうか）
    /// </summary>
    public class ChaptersPanelState
    {
        public static ChaptersPanelState Instance { get; } = new ChaptersPanelState();

        public bool IsScrolling { get; set; }

        private ChaptersPanelState()
        {
        }
    }
}
