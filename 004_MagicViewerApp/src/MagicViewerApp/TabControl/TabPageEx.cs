using System.Windows.Forms;

namespace MagicViewerApp
{
    /// <summary>
    /// 種類とページ情報を持つタブ
    /// </summary>
    public class TabPageEx : TabPage
    {
        public PrivoroViewerTabType TabType { get; set; }

        public TabControl.TabInfo TabInfo { get; set; }

        /// <summary>
        /// サブタブの親（教科書タブ）。親タブ自身は null
        /// </summary>
        public TabPageEx TabParent { get; set; }

        /// <summary>
        /// 親タブかどうか（親タブの親は自分自身）
        /// </summary>
        public bool IsParent => TabParent == null || TabParent == this;

        /// <summary>
        /// 閉じるボタンを表示するタブか（本棚タブは閉じない）
        /// </summary>
        public bool ShowTabCloser => TabType != PrivoroViewerTabType.TAB_BOOKSHELF;
    }
}
