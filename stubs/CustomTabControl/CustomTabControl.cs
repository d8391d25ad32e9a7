// Small working replacement for the CustomTabControl library (System.Windows.Forms.CustomTabControl,
// TabStyle, TabStyleProvider), written from the viewer's calls. Tabs are owner-drawn with a
// closer ("×") when ShowTabCloser is on and the tab page's own ShowTabCloser (where it has one)
// is true; a click on it raises TabClosing (cancellable) and, unless cancelled, removes the tab
// and raises TabClosed.
using System.Drawing;

namespace System.Windows.Forms
{
    public enum TabStyle
    {
        Default,
        TabGlossy,
    }

    /// <summary>
    /// Drawing options of the tabs.
    /// </summary>
    public class TabStyleProvider
    {
        public Color BorderColor { get; set; }
        public Color BorderColorHot { get; set; }
        public Color BorderColorSelected { get; set; }
        public Color CloserColor { get; set; } = Color.DarkGray;
        public Color CloserColorActive { get; set; } = Color.DimGray;
        public bool FocusTrack { get; set; }
        public bool HotTrack { get; set; }
        public bool ShowTabCloser { get; set; }
        public ContentAlignment ImageAlign { get; set; }
        public float Opacity { get; set; } = 1F;
        public int Overlap { get; set; }
        public int Radius { get; set; }
        public Point Padding { get; set; }
        public Color TextColor { get; set; } = SystemColors.ControlText;
        public Color TextColorDisabled { get; set; } = SystemColors.ControlDark;
        public Color TextColorSelected { get; set; } = SystemColors.ControlText;
    }

    public class CustomTabControl : TabControl
    {
        private const int CloserSize = 14;
        private Size _baseItemSize;

        public CustomTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
        }

        public TabStyle DisplayStyle { get; set; } = TabStyle.Default;

        public TabStyleProvider DisplayStyleProvider { get; } = new TabStyleProvider();

        /// <summary>
        /// The index of the tab under the mouse, or -1.
        /// </summary>
        public int ActiveIndex
        {
            get
            {
                for (int i = 0; i < TabCount; i++)
                {
                    if (GetTabRect(i).Contains(MousePosition))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// The mouse position in this control's coordinates.
        /// </summary>
        public new Point MousePosition => PointToClient(Control.MousePosition);

        public event EventHandler<TabControlCancelEventArgs> TabClosing;

        public event EventHandler<EventArgs> TabClosed;

        /// <summary>
        /// Scales the tab size from the size set at 96 dpi.
        /// </summary>
        public void ScaleWithDpi(double dpi)
        {
            if (_baseItemSize.IsEmpty)
            {
                _baseItemSize = ItemSize;
            }
            ItemSize = new Size((int)(_baseItemSize.Width * dpi / 96), (int)(_baseItemSize.Height * dpi / 96));
        }

        /// <summary>
        /// Whether the tab has a closer: the global switch and the page's own ShowTabCloser property, if any.
        /// </summary>
        private bool HasCloser(TabPage page)
        {
            return DisplayStyleProvider.ShowTabCloser && page.GetType().GetProperty("ShowTabCloser")?.GetValue(page) as bool? != false;
        }

        private Rectangle GetCloserRect(int index)
        {
            var tab = GetTabRect(index);
            return new Rectangle(tab.Right - CloserSize - 4, tab.Top + (tab.Height - CloserSize) / 2, CloserSize, CloserSize);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var page = TabPages[e.Index];
            var selected = e.Index == SelectedIndex;
            var bounds = e.Bounds;
            e.Graphics.FillRectangle(selected ? SystemBrushes.Window : SystemBrushes.Control, bounds);
            var left = bounds.Left + DisplayStyleProvider.Padding.X;
            if (ImageList != null && page.ImageIndex >= 0 && page.ImageIndex < ImageList.Images.Count)
            {
                ImageList.Draw(e.Graphics, left, bounds.Top + (bounds.Height - ImageList.ImageSize.Height) / 2, page.ImageIndex);
                left += ImageList.ImageSize.Width + 2;
            }
            var hasCloser = HasCloser(page);
            var textRect = new Rectangle(left, bounds.Top, bounds.Right - left - (hasCloser ? CloserSize + 4 : 0), bounds.Height);
            TextRenderer.DrawText(e.Graphics, page.Text, Font, textRect, selected ? DisplayStyleProvider.TextColorSelected : DisplayStyleProvider.TextColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (hasCloser)
            {
                var closer = GetCloserRect(e.Index);
                using (var pen = new Pen(selected ? DisplayStyleProvider.CloserColorActive : DisplayStyleProvider.CloserColor, 2))
                {
                    e.Graphics.DrawLine(pen, closer.Left + 3, closer.Top + 3, closer.Right - 3, closer.Bottom - 3);
                    e.Graphics.DrawLine(pen, closer.Right - 3, closer.Top + 3, closer.Left + 3, closer.Bottom - 3);
                }
            }
        }

        /// <summary>
        /// Mono's TabControl reads its selected tab on focus even while its selected index points
        /// past the tabs left (during TabPages.Clear), which throws; then there is nothing to enter.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            if (SelectedIndex >= 0 && SelectedIndex < TabCount)
            {
                base.OnEnter(e);
            }
        }

        /// <summary>
        /// Mono's TabControl fails to paint itself while its selected index still points past the
        /// tabs that are left (after TabPages.Clear or Remove), so that paint is skipped; the
        /// next one draws the tabs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_PAINT = 0x000F;
            try
            {
                base.WndProc(ref m);
            }
            catch (ArgumentOutOfRangeException) when (m.Msg == WM_PAINT)
            {
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!DisplayStyleProvider.ShowTabCloser || e.Button != MouseButtons.Left)
            {
                return;
            }
            for (int i = 0; i < TabCount; i++)
            {
                if (HasCloser(TabPages[i]) && GetCloserRect(i).Contains(e.Location))
                {
                    var page = TabPages[i];
                    var args = new TabControlCancelEventArgs(page, i, false, TabControlAction.Deselecting);
                    TabClosing?.Invoke(this, args);
                    if (!args.Cancel)
                    {
                        TabPages.Remove(page);
                        TabClosed?.Invoke(this, EventArgs.Empty);
                    }
                    return;
                }
            }
        }
    }
}
