/*
 * Provides a borderless base window that other forms build on. It draws its own one-pixel outline,
 * turns the bottom-right corner into a resize grip through hit-testing, and moves the form when
 * the header is dragged. It also tracks the DPI of the screen it sits on. Load and Resize keep
 * FormBorderRect matched to the form size, and OnPaint draws it. DPI changes arrive either from
 * the framework DpiChanged event, when the runtime has it, or from Move when the screen's DPI
 * differs from CurrentDpi, and both paths funnel into the virtual OnDpiChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    public partial class BaseForm : Form
    {
        /// <summary>
        /// WM_NCHITTEST is the Win32 message that asks which part of the window lies under the
        /// cursor, and HTBOTTOMRIGHT is the answer that makes Windows treat the point as the
        /// bottom-right sizing corner.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private readonly IntPtr HTBOTTOMRIGHT = new IntPtr(17);
        private Rectangle FormBorderRect { get; set; }
        /// <summary>
        /// Side in pixels of the square grip area in the client's bottom-right corner.
        /// </summary>
        private int GripSize { get; set; } = 24;

        [Browsable(true)]
        [Category("配置")]
        [Description("基準の最小フォーム高さ")]
        public int BaseMinHeight { get; set; }

        [Browsable(true)]
        [Category("配置")]
        [Description("基準の最小フォーム幅")]
        public int BaseMinWidth { get; set; }


        [Browsable(true)]
        [Category("ウィンドウ スタイル")]
        [Description("閉じるボタン表示フラグ")]
        public bool CloseBox { get; set; }

        [Browsable(true)]
        [Category("ウィンドウ スタイル")]
        [Description("リサイズ可能フラグ")]
        public bool CanResize { get; set; }

        [Browsable(true)]
        [Category("表示")]
        [Description("フォーム枠線描画フラグ")]
        public bool NeedFormBorder { get; set; } = true;

        private Point MousePoint { get; set; }

        /// <summary>
        /// 現在のフォームスクリーンのDPI
        /// </summary>
        protected double CurrentDpi { get; set; } = 96d;

        /// <summary>
        /// Control types are matched by exact runtime type name, so a subclass is scaled only when
        /// its own name is listed here.
        /// </summary>
        private HashSet<string> FontScaleControlTypes = new HashSet<string> {
            "Button", "ButtonEx", "Label", "CustomTabControl", "TextBox", "ToolStrip"
        };

        public BaseForm()
        {
            this.InitializeComponent();
            // ResizeRedraw makes every resize repaint the whole form, so the outline is drawn at
            // the new edges rather than only in newly exposed areas.
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// 最大化/通常の切り替えスイッチ
        /// </summary>
        public void ToggleMaximize()
        {
            if (this.WindowState != FormWindowState.Maximized)
            {
                this.WindowState = FormWindowState.Maximized;
            }
            else
            {
                this.WindowState = FormWindowState.Normal;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // FormBorderRect is set on Load, so a paint that comes before Load draws with the
            // default empty rectangle.
            if (this.NeedFormBorder)
            {
                e.Graphics.DrawRectangle(SystemPens.ControlDark, this.FormBorderRect);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                if (this.CanResize) {
                    // The low 16 bits of lParam hold the screen X and the high 16 bits hold Y.
                    // Casting to short keeps them signed, so monitors left of or above the primary
                    // screen give negative coordinates.
                    long lParam = m.LParam.ToInt64();
                    var screenPoint = new Point((short)(lParam & 0xffff), (short)((lParam >> 16) & 0xffff));
                    var clientSize = this.ClientSize;
                    var point = this.PointToClient(screenPoint);
                    // For example, with a 1024x728 client, a point at X≥1000 and Y≥704 reports the
                    // corner. Every other point, and every point when CanResize is false, goes to
                    // the default handling.
                    if (point.X >= clientSize.Width - GripSize
                        && point.Y >= clientSize.Height - GripSize)
                    {
                        m.Result = HTBOTTOMRIGHT;
                        return;
                    }
                }
            }
            base.WndProc(ref m);
        }

        private void BaseForm_Load(object sender, EventArgs e)
        {
            // DrawRectangle with a one-pixel pen covers x+width and y+height, so subtracting 1
            // keeps the outline inside the form. A 1024x728 form gives (0,0,1023,727), which draws
            // on pixel column 1023 and pixel row 727.
            this.FormBorderRect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
        }

        private void BaseForm_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            OnDpiChanged(e.DeviceDpiNew);
        }

        private void BaseForm_Move(object sender, EventArgs e)
        {
            // Runs on every move, but OnDpiChanged fires only on an actual change. Once it stores
            // the new value, further moves on the same screen do nothing.
            var currentDpi = Utils.GetScreenDpiByForm(this);
            if (this.CurrentDpi != currentDpi)
            {
                // フォームを別スクリーンへ移動した場合のみDPIチェックを実行する
                OnDpiChanged(currentDpi);
            }
        }

        private void BaseForm_Resize(object sender, EventArgs e)
        {
            this.FormBorderRect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
        }

        private void Header_MouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // Stores the press position in client coordinates. MouseMove uses it as the offset
                // to keep under the cursor.
                this.MousePoint = new Point(e.X, e.Y);
            }
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // Shifts the form by how far the cursor moved from the press point. A press at
                // (10,5) followed by a move event at (14,7) moves the form by (4,2).
                this.Location = new Point((this.Location.X + e.X) - this.MousePoint.X, (this.Location.Y + e.Y) - this.MousePoint.Y);
            }
        }

        /// <summary>
        /// PerMonitorV2でDPIが異なるディスプレイへと移動したタイミング
        /// </summary>
        protected virtual void OnDpiChanged(double dpi)
        {
            // Overrides need to call this base version so that CurrentDpi follows the new value.
            // Otherwise BaseForm_Move keeps seeing a difference and calls OnDpiChanged on every
            // move.
            CurrentDpi = dpi;
        }

        /// <summary>
        /// DpiChanged イベントのあるフレームワーク（Windows の .NET Framework 4.7 以降）でだけ登録する
        /// （Mono の WinForms にはこのイベントと型がない）
        /// </summary>
        protected void WhenDpiChangedSupported(Action subscribe)
        {
            // The check uses reflection on Form at each call. When no such event exists, subscribe
            // is never invoked, so the handler type it mentions is never touched.
            if (typeof(Form).GetEvent("DpiChanged") != null)
            {
                subscribe();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void MinimizeButton_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        private void ScaleControlsFontSize(Control control, float ratio)
        {
            // Walks the whole control tree depth-first. It recurses into every child, including
            // containers whose own type is not listed, so nested buttons and labels are still
            // reached.
            foreach (Control item in control.Controls)
            {
                var typeName = item.GetType().Name;
                if (FontScaleControlTypes.Contains(typeName)) {
                    // The replacement font is built from the family name and the scaled size. For
                    // example, a ratio of 1.5 turns a 9pt font into 13.5pt.
                    item.Font = new Font(item.Font.Name, item.Font.Size * ratio);
                }
                ScaleControlsFontSize(item, ratio);
            }
        }
    }
}
