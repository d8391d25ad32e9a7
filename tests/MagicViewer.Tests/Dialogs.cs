using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MagicViewerCommon.Forms;

namespace MagicViewer.Tests
{
    /// <summary>
    /// テストが開いたダイアログに答える（モーダルのメッセージループで動くタイマー）
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks through the message loop, so it keeps firing while a modal dialog
        /// runs its own loop.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly Func<Form, bool> _handler;
        /// <summary>
        /// Captured at construction so Dispose can release the timer on the thread that created it.
        /// </summary>
        private readonly System.Threading.SynchronizationContext _context = System.Threading.SynchronizationContext.Current;

        /// <summary>表示されたメッセージ（MessageForm の本文）</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// handler が true を返したフォームには再度答えない。メッセージは既定で OK/はい で閉じる
        /// </summary>
        public Dialogs(Func<Form, bool> handler = null)
        {
            _handler = handler ?? (form => false);
            _timer.Tick += (s, e) => Answer();
            _timer.Start();
        }

        private void Answer()
        {
            // Snapshot, because answering a form can close it and change OpenForms while it is
            // being walked.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Forms without a handle are not shown yet. They are tried again on a later tick.
                if (_answered.Contains(form) || !form.IsHandleCreated)
                {
                    continue;
                }
                // A form the handler declines is offered again on every tick until it is answered.
                if (_handler(form))
                {
                    _answered.Add(form);
                }
                else if (form is MessageForm)
                {
                    _answered.Add(form);
                    Messages.Add(Get<Label>(form, "MessageLabel").Text);
                    // Messages with a Yes/No pair get Yes. Those whose first button means OK get
                    // OK.
                    form.DialogResult = Get<Button>(form, "OkButton").DialogResult == DialogResult.OK ? DialogResult.OK : DialogResult.Yes;
                }
            }
        }

        /// <summary>
        /// タイマーの処理を終えてから実行する（モーダルを開く操作はタイマーの中では行えない）
        /// </summary>
        public static void Later(Control control, Action action)
        {
            // The action runs after the tick returns. A modal opened inside the tick would stop
            // further ticks from answering it.
            control.BeginInvoke(action);
        }

        /// <summary>
        /// ボタンを押す（後で）
        /// </summary>
        public static bool Click(Form form, string buttonName)
        {
            var button = Get<Button>(form, buttonName);
            Later(form, () => button.PerformClick());
            // Returning true marks the form as answered.
            return true;
        }

        /// <summary>
        /// シリアルナンバーの画面（TForm）に、一度目は正しくない番号を入れて OK を押し、二度目はキャンセルする
        /// </summary>
        public static Func<Form, bool> WrongSerialThenCancel<TForm>() where TForm : Form
        {
            var tried = false;
            return form =>
            {
                // The first pass returns false, so the same form comes back on the next tick and
                // is then cancelled.
                if (!(form is TForm)) return false;
                if (tried) return Click(form, "CancelButton");
                tried = true;
                Get<TextBox>(form, "SerialNumberText1").Text = "1024AB";
                Get<TextBox>(form, "SerialNumberText2").Text = "12341231";
                Get<TextBox>(form, "SerialNumberText3").Text = "ZZZZ";
                Click(form, "OkButton");
                return false;
            };
        }

        public static T Get<T>(object target, string name)
        {
            // Base types are walked because GetField does not return private fields declared in a
            // base class.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return (T)field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>
        /// ファイル選択ダイアログ（Mono の CommonDialog）にパスを入れて開く・保存する
        /// </summary>
        public static bool AnswerFileDialog(Form form, string path)
        {
            // Matched by full name because this nested dialog type cannot be referenced directly.
            if (form.GetType().FullName != "System.Windows.Forms.CommonDialog+DialogForm")
            {
                return false;
            }
            var controls = form.Controls.Cast<Control>().ToList();
            // The path box is a plain, editable ComboBox. Subclasses and drop-down-list boxes are
            // skipped.
            controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
            // The button reads Open or Save depending on the kind of dialog.
            var button = controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save");
            Later(form, () => button.PerformClick());
            return true;
        }

        public void Dispose()
        {
            // The timer must be disposed on its creating thread. Send runs the disposal there and
            // waits for it.
            if (_context != null && _context != System.Threading.SynchronizationContext.Current)
            {
                _context.Send(_ => _timer.Dispose(), null);
            }
            else
            {
                _timer.Dispose();
            }
        }
    }
}
