/*
 * Shows a dialog that lists purchased textbooks as rows of part checkboxes and installs the parts
 * the user picks, one book at a time, through the injected _install delegate. Rows come from
 * context.TextbookJson in the constructor, or from context.TextbookJsonList when the form is
 * shown. Each row is a BookChapters control with one SelectPartCheckBox per part. Installed parts
 * are shown checked and disabled, so only enabled checked boxes count as a selection. _textbooks
 * and the ChaptersPanel rows are matched by BookId, and _isInternalChanging keeps the row checks
 * and AllSelectCheck from re-triggering each other. The drag fields and the shared
 * ChaptersPanelState.Instance.IsScrolling track mouse-drag scrolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MagicViewerCommon.Enum;
using MagicViewerCommon.Extensions;
using MagicViewerCommon.Models;
using MagicViewerCommon.Services;
using MagicViewerCommon.UserControls;
using MagicViewerCommon.Exceptions;

namespace MagicViewerCommon.Forms
{
    public partial class SelectTextbookPartForm : BaseForm
    {
        /// <summary>
        /// Lets AddChaptersByTextbookJson be passed to Control.Invoke from the worker task in
        /// SelectTextbookPartForm_Shown, so rows are still built on the UI thread.
        /// </summary>
        private delegate void DelegateProcess(TextbookJson textbookJson);

        #region プライベートメンバ

        /// <summary>
        /// 教科情報関連サービス
        /// </summary>
        protected TextbookService _textbookService;

        /// <summary>
        /// インストールコンテキスト
        /// </summary>
        protected InstallContext _context;

        /// <summary>
        /// 教材インストール
        /// </summary>
        protected Func<SelectTextbookPartForm, Textbook, List<string>, int, int, InstallResult> _install;

        /// <summary>
        /// 教材リスト
        /// </summary>
        protected List<Textbook> _textbooks;

        /// <summary>
        /// 初期チェック状態の正否
        /// </summary>
        protected bool _defaultCheck;

        /// <summary>
        /// プログラムによるチェック状態の変更をハンドルしないためのフラグ
        /// </summary>
        bool _isInternalChanging = false;

        /// <summary>
        /// ドラッグ開始時のスクロールの位置です。
        /// </summary>
        private int StartScrollPosition;

        /// <summary>
        /// ドラッグ開始時のY座標です。
        /// </summary>
        private int StartMousePositionY;

        /// <summary>
        /// ドラッグ中かどうかの状態です。
        /// </summary>
        private bool IsDragging;

        /// <summary>
        /// 背景起動(サイレントダウンロード)するか
        /// </summary>
        private bool _isHiddenInstall;

        #endregion

        #region プロパティ

        /// <summary>
        /// インストール結果を取得します
        /// </summary>
        public InstallResult InstallRet { get; private set; }

        /// <summary>
        /// Set only when the install delegate throws LoginSessionExpiredException; the form then
        /// closes without setting DialogResult to OK, and callers check WasErrorOccurred.
        /// </summary>
        public Exception Exception { get; private set; } = null;
        public bool WasErrorOccurred
        {
            get => (Exception != null);
        }


        /// <summary>
        /// 教材リストを取得します
        /// </summary>
        public List<Textbook> Textbooks => _textbooks;

        /// <summary>
        /// ご案内の表示のON/OFFを設定・取得します
        /// </summary>
        public bool DisplayNotice
        {
            // The designer starts NoticeLabel hidden, so the notice appears only after a caller
            // sets this to true.
            get { return NoticeLabel.Visible; }
            set { NoticeLabel.Visible = value; }
        }

        /// <summary>
        /// いずれか１つでもチェックされていれば true（クロススレッド対応）
        /// </summary>
        private bool IsAnyChecked
        {
            // Runs on the UI thread through InvokeIfRequired. It becomes true as soon as any book
            // has a checked part that is still enabled, so parts that are already installed
            // (disabled) never count.
            get
            {
                bool isAnyChecked = false;
                this.InvokeIfRequired(() =>
                {
                    foreach (var book in _textbooks)
                    {
                        if (GetCheckedPartList(book.BookId).Count > 0)
                        {
                            isAnyChecked = true;
                            // This return leaves only the lambda, which ends the loop early; the
                            // outer getter still returns the captured flag.
                            return;
                        }
                    }
                    isAnyChecked = false;
                });
                return isAnyChecked;
            }
        }

        /// <summary>
        /// 購入している教科書のすべてのパートがインストール済みの時は true となります。（クロススレッド対応）
        /// </summary>
        public bool IsAllPartInstalled
        {
            get
            {
                #region 購入している教科書のすべてのパートがインストール済みかどうか

                // Becomes true only when no book has an enabled checkbox left; with an empty
                // _textbooks the loop never runs and the result is true.
                bool isAllPartInstalled = false;

                // 購入データの入っているコントロールを配列
                this.InvokeIfRequired(() =>
                {
                    // GetPartCheckboxes is called for every entry in _textbooks, so each entry
                    // needs a BookChapters row with the same BookId in ChaptersPanel.
                    foreach (Textbook book in _textbooks)
                    {
                        // An installed part's checkbox is disabled; a checked one that is still
                        // enabled is only the user's selection.
                        if (GetPartCheckboxes(book.BookId).Any(checkbox => checkbox.Enabled))
                        {
                            isAllPartInstalled = false;
                            return;
                        }
                    }
                    isAllPartInstalled = true;
                });

                #endregion

                return isAllPartInstalled;
            }
        }

        /// <summary>
        /// When true, SelectTextbookPartForm_Shown leaves the form at Opacity 0 and invisible, and
        /// a caller can drive the install through SilentExecute.
        /// </summary>
        public bool IsHiddenInstall
        {
            get { return _isHiddenInstall; }
            set { _isHiddenInstall = value; }
        }

        #endregion

        #region パート情報取得
        /// <summary>
        /// 教科IDに対応するパートチェックボックスのリストを返します。
        /// </summary>
        /// <param name="bookId">教科書ID</param>
        /// <returns></returns>
        private List<SelectPartCheckBox> GetPartCheckboxes(string bookId)
        {
            // Stays null until the marshalled lambda assigns it.
            List<SelectPartCheckBox> partCheckboxes = null;

            // 購入データの入っているコントロールを配列
            this.InvokeIfRequired(() =>
            {
                // Casts every child of ChaptersPanel to BookChapters and takes the first row whose
                // BookId matches. If two rows share an id, only the first row's checkboxes are
                // returned, and First throws if no row matches.
                partCheckboxes = ChaptersPanel.Controls.Cast<BookChapters>()
                    .First(control => { return control.BookId == bookId; })
                    .PartCheckboxes;
            });
            return partCheckboxes;
        }

        /// <summary>
        /// チェックされたパート番号のリストを返します。
        /// </summary>
        /// <param name="bookId">教科書ID</param>
        /// <returns></returns>
        private List<string> GetCheckedPartList(string bookId)
        {
            // Example: part 001 installed (disabled, checked), 002 checked, 003 unchecked gives
            // ["002"]. Only the new selections reach the installer.
            List<SelectPartCheckBox> partCheckboxes = this.GetPartCheckboxes(bookId);

            // チェックされたパートを配列
            List<string> checkedPartList = null;
            this.InvokeIfRequired(() =>
            {
                checkedPartList = partCheckboxes
                    .Where(checkbox => { return (checkbox.Enabled && checkbox.Checked); })
                    .Select(checkbox => { return checkbox.Part; })
                    .ToList();
            });

            return checkedPartList;
        }
        #endregion

        #region コンストラクタ

        /// <param name="context">教科書購入データ</param>
        /// <param name="install">パートを指定して教材のインストールを実行します</param>
        /// <param name="defaultCheck">初期表示時にすべてチェック済みとする時は true</param>
        public SelectTextbookPartForm(
            InstallContext context
            , Func<SelectTextbookPartForm, Textbook, List<string>, int, int, InstallResult> install
            , bool defaultCheck = false)
        {
            // Must run first: every later step touches controls that it creates.
            InitializeComponent();

            // フォームが完全に表示されるまで実行ボタンを押せないようにする
            ExecuteButton.Enabled = false;

            // フォームが非表示の間はマウスでスクロールできないようにする。
            // スクロールはしていないが、スクロールの座標を測ろうとしてエラーが出るため
            ChaptersPanelState.Instance.IsScrolling = false;

            // Opacity 0 and Visible false keep the dialog hidden while rows load. Shown is the
            // only place that reveals it, and only when IsHiddenInstall is false.
            this.Opacity = 0;
            this.Visible = false;

            _textbookService = new TextbookService();
            _context = context;
            _install = install;
            _textbooks = new List<Textbook>();
            _defaultCheck = defaultCheck;

            // A single TextbookJson is built right away in the constructor. The list form is built
            // later in Shown, behind a progress dialog.
            if (context.TextbookJson != null)
            {
                this.AddChaptersByTextbookJson(context.TextbookJson);

                // With exactly one book row, that row is opened at once. Rows added later from
                // TextbookJsonList do not get this.
                if (ChaptersPanel.Controls.Count == 1)
                {
                   (ChaptersPanel.Controls[0] as BookChapters).SetBookOpen(true);
                }
            }
        }

        private void SelectTextbookPartForm_Shown(object sender, EventArgs e)
        {
            // SuspendLayout stops the panel from re-laying out after each row while possibly many
            // books are added.
            if (_context.TextbookJsonList != null)
            {
                ChaptersPanel.SuspendLayout();
                // Cancellable is false, so the user cannot abort the loading step from the
                // progress dialog.
                var progressForm = new ProgressForm("データ取得処理") { Cancellable = false };

                try
                {
                    progressForm.Action = async (progressInfo) =>
                    {
                        progressInfo.Title = "教材インストール";
                        progressInfo.Details = "教材情報取得中...";
                        progressInfo.Value = 50;
                        progressForm.Report(progressInfo);

                        DelegateProcess process = AddChaptersByTextbookJson;

                        // Each JSON entry is awaited in turn. The Task.Run body hops straight back
                        // to the UI thread through Invoke, so rows are still added in list order
                        // on the UI thread.
                        foreach (var textbookJson in _context.TextbookJsonList)
                        {
                            await Task.Run(() =>
                            {
                                // Once this form's DialogResult is Cancel, every remaining entry
                                // returns without adding rows.
                                if (DialogResult == DialogResult.Cancel)
                                {
                                    return;
                                }

                                this.Invoke(process, new object[] { textbookJson });
                            });
                        }

                        progressInfo.State = ProgressInfo.ProgressState.Completed;
                        progressInfo.Value = 100;
                        progressForm.Report(progressInfo);
                    };

                    progressForm.AutoClose = true;
                    // ShowDialog blocks Shown until the progress form closes.
                    progressForm.ShowDialog();

                    // An error captured inside the progress action is rethrown here after the
                    // dialog closes; the finally block still disposes the progress form.
                    if (progressForm.WasErrorOccurred)
                    {
                        throw progressForm.Exception;
                    }
                }
                finally
                {
                    progressForm.Dispose();
                }

                ChaptersPanel.ResumeLayout();
            }

            // Execute stays disabled from the constructor until loading has finished, so an
            // install cannot start against a half-built list.
            ExecuteButton.Enabled = true;

            if(!IsHiddenInstall)
            {
                Opacity = 1;
                Visible = true;
            }
        }
       
        /// <summary>
        /// Adds controls straight to ChaptersPanel. Unlike AddBookChaptersToChaptersPanel, it sets
        /// no row, no row style, no drag handlers and no CheckedChanged subscription.
        /// </summary>
        public void AddBookChaptersList(List<Control> bookChaptersList)
        {
            ChaptersPanel.Controls.AddRange(bookChaptersList.ToArray());
        }
        #endregion

        #region フォーム構築

        /// <summary>
        /// チャプター情報オブジェクトから、UIを構築して表示
        /// </summary>
        /// <param name="textbookJson">教科書パートのJSONオブジェクト</param>
        public void AddChaptersByTextbookJson(TextbookJson textbookJson)
        {
            //教材をbookIdで絞る
            List<Textbook> textbooks = textbookJson.Textbooks;
            // A null context BookId keeps every textbook; otherwise only the matching book is
            // listed.
            if (this._context.BookId != null)
            {
                textbooks = textbooks.Where(t => t.BookId == this._context.BookId).ToList();
            }

            // ダウンロードに使用するbookIdを格納
            foreach (var textbook in textbooks)
            {
                // Every filtered textbook is recorded, but a Type other than the listed values
                // gets no row.
                _textbooks.Add(textbook);

                // タイプに応じたチェックを作成
                if (textbook.Type == "textbook" || textbook.Type == "other")
                {
                    // 教科書、その他教材
                    this.CreateTextbookCheckboxes(textbook);
                }
                else if (textbook.Type == "contentsbook")
                {
                    // コンテンツブック
                    this.CreateContentsCheckboxes(textbook);
                }
                else if (textbook.Type == "set" || textbook.Type == "otherset")
                {
                    // セット、その他のセット
                    this.CreateSetCheckboxes(textbook);
                }
            }
        }

        /// <summary>
        /// 教科書のチェックボックス作成
        /// </summary>
        /// <param name="textbook">教科書</param>
        /// <returns>作成した登録書のチェックボックスを配置したコントロール</returns>
        BookChapters CreateTextbookCheckboxes(Textbook textbook)
        {
            // A null record means nothing of this book is installed, so every part checkbox below
            // is enabled.
            DBTextbook dbTextbook = _context.DBTextbooksJson.GetInstalledDBTextbook(textbook.BookId);

            BookChapters bookChapters = new BookChapters();
            bookChapters.BookTitle = textbook.BookTitle == null ? "" : textbook.BookTitle;
            bookChapters.BookId = textbook.BookId;

            // Part "000" never gets a checkbox; ExecuteButton_Click adds it back to the install
            // list when needed.
            foreach (KeyValuePair<string, string> part in textbook.DividedPart)
            {
                // パート名が '000' の場合には何もしない
                if (part.Key == "000") continue;

                // パート名があるとき、教科書のチェックボックス作成
                SelectPartCheckBox checkbox = new SelectPartCheckBox();
                checkbox.BookId = textbook.BookId;
                checkbox.DividedName = textbook.DividedName[part.Key];
                checkbox.Part = part.Key;
                // A part is enabled when it is not yet installed; installed parts are locked.
                checkbox.Enabled = (dbTextbook == null || !dbTextbook.HavePart.Contains(part.Key));
                // Installed parts are always shown checked. Uninstalled ones are checked only when
                // _defaultCheck is true. Example: with _defaultCheck false, installed 001 is
                // checked and disabled, while new 002 is unchecked and enabled.
                checkbox.Checked = (!checkbox.Enabled || _defaultCheck);
                bookChapters.AddCheckbox(checkbox);
            }

            // The row is added and subscribed before ChangeBookTitleCheck, so any CheckedChanged
            // it raises reaches BookChaptersCheckedChanged and can update AllSelectCheck.
            AddBookChaptersToChaptersPanel(bookChapters);
            bookChapters.ChangeBookTitleCheck(_defaultCheck);
            return bookChapters;
        }

        /// <summary>
        /// コンテンツのチェックボックス作成
        /// </summary>
        /// <param name="textbook">教科書</param>
        /// <returns>作成したコンテンツのチェックボックスを配置したコントロール</returns>
        BookChapters CreateContentsCheckboxes(Textbook textbook)
        {
            // Same steps as CreateTextbookCheckboxes, but it checks against the installed
            // contents-book record.
            DBContentsBook dbContentsBook = _context.DBTextbooksJson.GetInstalledDBContentsBook(textbook.BookId);

            BookChapters bookChapters = new BookChapters();
            bookChapters.BookTitle = textbook.BookTitle == null ? "" : textbook.BookTitle;
            bookChapters.BookId = textbook.BookId;

            foreach (KeyValuePair<string, string> contentsPart in textbook.ContentsPart)
            {
                // パート名が '000' の場合には何もしない
                if (contentsPart.Key == "000") continue;

                // パート名があるとき、教科書のチェックボックス作成
                SelectPartCheckBox checkbox = new SelectPartCheckBox();
                checkbox.BookId = textbook.BookId;
                // The display name is looked up by the entry's Value, not its Key as in the
                // textbook and set branches.
                checkbox.DividedName = textbook.ContentsName[contentsPart.Value];
                checkbox.Part = contentsPart.Key;
                checkbox.Enabled = (dbContentsBook == null || !dbContentsBook.HavePart.Contains(contentsPart.Key));
                checkbox.Checked = (!checkbox.Enabled || _defaultCheck);
                bookChapters.AddCheckbox(checkbox);
            }

            // 作成したパートのチェックボックスをテーブルレイアウトに配置
            AddBookChaptersToChaptersPanel(bookChapters);
            bookChapters.ChangeBookTitleCheck(_defaultCheck);
            return bookChapters;
        }

        /// <summary>
        /// セットのチェックボックス作成
        /// </summary>
        /// <param name="textbook">教科書</param>
        /// <returns>作成したセットのチェックボックスを配置したコントロール</returns>
        BookChapters CreateSetCheckboxes(Textbook textbook)
        {
            DBTextbook dbTextbook = _context.DBTextbooksJson.GetInstalledDBTextbook(textbook.BookId);
            // A set needs both records, because a part may have a textbook half and a contents
            // half.
            DBContentsBook dbContentsBook = _context.DBTextbooksJson.GetInstalledDBContentsBook(textbook.BookId);

            BookChapters bookChapters = new BookChapters();
            bookChapters.BookTitle = textbook.BookTitle == null ? "" : textbook.BookTitle;
            bookChapters.BookId = textbook.BookId;

            foreach (KeyValuePair<string, string> dividedPart in textbook.DividedPart)
            {
                // パート名が '000' の場合には何もしない
                if (dividedPart.Key == "000") continue;

                // パート名があるとき、教科書のチェックボックス作成
                SelectPartCheckBox checkbox = new SelectPartCheckBox();
                checkbox.BookId = textbook.BookId;
                checkbox.DividedName = textbook.DividedName[dividedPart.Key];
                checkbox.Part = dividedPart.Key;
                // Since && binds tighter than ||, a part is enabled if nothing is installed, if
                // its textbook part is missing, or if it has a content part that is missing.
                // Example: 002 installed as textbook, ContainsContentPart("002") true, contents
                // record lacking 002 gives enabled.
                checkbox.Enabled = (dbTextbook == null ||
                    !dbTextbook.HavePart.Contains(dividedPart.Key) ||
                    textbook.ContainsContentPart(dividedPart.Key) && (dbContentsBook == null || !dbContentsBook.HavePart.Contains(dividedPart.Key)));
                checkbox.Checked = (!checkbox.Enabled || _defaultCheck);
                bookChapters.AddCheckbox(checkbox);
            }

            // 作成したパートのチェックボックスをテーブルレイアウトに配置
            AddBookChaptersToChaptersPanel(bookChapters);
            bookChapters.ChangeBookTitleCheck(_defaultCheck);
            return bookChapters;
        }

        /// <summary>
        /// ChaptersPanelにBookChaptersを追加する
        /// BookChapterの高さを変化した場合にChaptersPanelのサイズや表示行を変更するメソッド。
        /// RowStlyes変更直後にRowCountが変わることを確認するため一度に行っている。
        /// </summary>
        /// <param name="bookChapters">BookChapter</param>
        private void AddBookChaptersToChaptersPanel(BookChapters bookChapters)
        {
            // The height is read before the row is added to the panel.
            int bookChapterHeight = bookChapters.Height;

            // First row: the designer's single RowStyle is adjusted instead of adding a new one.
            // Example: row height 120 with style height 0 gives a difference of 120, so the style
            // becomes 120 and the panel 120 high.
            if (ChaptersPanel.Controls.Count == 0)
            {
                /*
                 *  BookChapter登録のないタイミングでの高さ取得が出来ないため、
                 *  １つ目の高さが確実に取得できるタイミング（２つ目クリック時）でのみタイミングを変える
                 *  その際に０番目が追従していない
                 *  勝手に大きくなった幅の値を求め
                 *  RowStylesにセットし、RowCountをセットし直し管理している行数を適正化する
                 */
                int rowHeightDif = (int)(bookChapterHeight - ChaptersPanel.RowStyles[0].Height);
                ChaptersPanel.Size = new Size(ChaptersPanel.Width, bookChapterHeight);
                ChaptersPanel.RowStyles[0].Height += rowHeightDif;
            }
            else
            {
                // In this branch the count is at least 1, so this runs only when the second row
                // arrives. Example: panel 120 plus a new 80-high row gives 200.
                if (ChaptersPanel.Controls.Count <= 1)
                {
                    // １個目の高さは１個目を追加時に取得できないため、２個目を追加時に正しい値を取得する（イベント契機）ので、再度サイズを計算する
                    ChaptersPanel.Size = new Size(ChaptersPanel.Width, ChaptersPanel.Height + bookChapterHeight);
                }

                // Each later book gets its own AutoSize row. RowCount is kept equal to
                // RowStyles.Count so that SetRow with RowCount - 1 targets the newest row. The
                // first book lands in the designer's row 0.
                ChaptersPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize, bookChapterHeight));
                ChaptersPanel.RowCount = ChaptersPanel.RowStyles.Count;
            }

            ChaptersPanel.Controls.Add(bookChapters);
            ChaptersPanel.SetRow(bookChapters, ChaptersPanel.RowCount - 1);
            // The drag handlers are attached to the whole subtree, so pressing on a checkbox
            // inside the row still starts a drag-scroll.
            SetMouseEvent(bookChapters);

            bookChapters.CheckedChanged += BookChaptersCheckedChanged;
        }

        /// <summary>
        /// チェックが行われたときに、すべてが選択されたかどうかでタイトルチェックの状態を調整します。
        /// </summary>
        /// <param name="sender">BookChapters</param>
        /// <param name="e">なし</param>
        private void BookChaptersCheckedChanged(object sender, EventArgs e)
        {
            // 内部的な処理で繰り返し呼ばれないように排除する
            if (_isInternalChanging) return;
            try
            {
                // With the guard set, AllSelectCheck_CheckedChanged returns at once when Checked
                // is assigned below, instead of pushing the value back into every row.
                _isInternalChanging = true;

                // 未チェックの教科を探す
                // すべての教科がチェック済みならば、AllSelectCheck も チェックにする
                var uncheckedChaptersCount = ChaptersPanel.Controls.Cast<BookChapters>()
                                    .Where(chapters => { return !chapters.IsChecked; }).Count();

                AllSelectCheck.Checked = (uncheckedChaptersCount == 0);
            }
            finally
            {
                _isInternalChanging = false;
            }
        }

        /// <summary>
        /// パーツにドラッグイベントをセットします。
        /// </summary>
        /// <param name="control">コントロール</param>
        private void SetMouseEvent(Control control)
        {
            // Handlers go onto the controls present now; children added later to a row get none.
            control.MouseDown += ChaptersPanel_MouseDown;
            control.MouseMove += ChaptersPanel_MouseMove;
            control.MouseUp += ChaptersPanel_MouseUp;
            control.MouseLeave += ChaptersPanel_MouseLeave;

            foreach (Control childControl in control.Controls)
            {
                SetMouseEvent(childControl);
            }
        }

        /// <summary>
        /// チャプターズパネルからのYの位置を返します。
        /// </summary>
        /// <param name="control">処理対象のコントロール</param>
        /// <param name="currentY">このコントロールの前のYの座標</param>
        /// <returns></returns>
        private int GetChaptersPanelY(Control control, int currentY)
        {
            // Walks up the Parent chain, adding each Top offset, until ChaptersPanel is reached.
            // Example: e.Y 5 on a checkbox at Top 30 inside a row at Top 200 gives 235. The
            // control must sit inside ChaptersPanel.
            if (control == ChaptersPanel) return currentY;
            return GetChaptersPanelY(control.Parent, currentY + control.Top);
        }

        #endregion

        #region コントロールイベント処理

        /// <summary>
        /// [外部クラス用] 「インストール」ボタンを押したのと同じ処理を実行
        /// </summary>
        public void SilentExecute() => this.ExecuteButton_Click(null, EventArgs.Empty);

        /// <summary>
        /// インストールボタン押下時の動作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExecuteButton_Click(object sender, EventArgs e)
        {
            // With nothing newly selected, an error message is shown and nothing is installed or
            // closed.
            if (!this.IsAnyChecked)
            {
                Utils.ShowErrorMessage("インストール対象を選択してください。", "エラー");
                return;
            }

            // The total is counted first so that _install gets a position and a total, such as 1
            // of 3, for each book it processes.
            int selectedTextbookCount = 0;
            int processedTextbookCount = 0;

            foreach (var book in _textbooks)
            {
                if (this.GetCheckedPartList(book.BookId).Count != 0)
                {
                    // ひとつ以上選択されている教科書のみカウント
                    selectedTextbookCount++;
                }
            }

            foreach (var book in _textbooks)
            {
                // Read from the context's snapshot taken when the form was built, and used only to
                // decide about part "000".
                DBTextbook dbTextbook = _context.DBTextbooksJson.GetInstalledDBTextbook(book.BookId);

                List<string> partList = GetCheckedPartList(book.BookId);
                if (partList.Count != 0)
                {
                    // 000パートはチェックマークが表示されずチェック対象とされない
                    // 000パートをdownloadListに再び入れます
                    if (_context.ProcessType == InstallContext.ProcessTypeEnum.Update || dbTextbook == null || !dbTextbook.HavePart.Contains("000"))
                    {
                        partList.Insert(0, "000");
                    }
                    // Incremented before the call, so the first installed book is passed 1.
                    processedTextbookCount++;

                    // Only LoginSessionExpiredException is caught; it ends the whole loop and
                    // closes the form. Any other exception propagates out of the click handler.
                    try
                    {
                        // パートを指定して教材のインストールを実行します
                        InstallRet = _install(this, book, partList, processedTextbookCount, selectedTextbookCount);
                    }
                    catch (LoginSessionExpiredException ex)
                    {
                        Exception = ex;
                        this.Close();
                        return;
                    }

                    // インストール対象から飛ばされた書目は、画面表示上もここでスキップする
                    if (InstallRet == InstallResult.Skip)
                    {
                        // Skip goes to the next book without refreshing its checkboxes. Cancel and
                        // Error stop the loop but still reach the code that relabels the button
                        // and sets DialogResult to OK.
                        continue;
                    }
                    else if (InstallRet == InstallResult.Cancel)
                    {
                        //キャンセルボタンが押された
                        break;
                    }
                    else if (InstallRet == InstallResult.Error)
                    {
                        // エラー終了した
                        break;
                    }

                    // インストール済みデータ再取得し直し 
                    switch (book.Type)
                    {
                        // Refreshes from _textbookService rather than the context snapshot.
                        // Installed parts become checked and disabled, and the rest become
                        // unchecked and enabled, which clears the user's remaining selection. A
                        // null record leaves the boxes untouched.
                        case "textbook":
                        case "other":
                            {
                                dbTextbook = _textbookService.GetInstalledTextbook(book.BookId);

                                // ダウンロード完了後のチェックボックスの表示を実情に合わせる
                                if (dbTextbook != null)
                                {
                                    foreach (var checkbox in this.GetPartCheckboxes(book.BookId))
                                    {
                                        checkbox.Checked = dbTextbook.HavePart.Contains(checkbox.Part);
                                        checkbox.Enabled = !checkbox.Checked;
                                    }
                                }
                                break;
                            }

                        case "contentsbook":
                            {
                                DBContentsBook dbContentsBook = _textbookService.GetInstalledContentsBook(book.BookId);

                                // ダウンロード完了後のチェックボックスの表示を実情に合わせる
                                if (dbContentsBook != null)
                                {
                                    foreach (var checkbox in this.GetPartCheckboxes(book.BookId))
                                    {
                                        checkbox.Checked = dbContentsBook.HavePart.Contains(checkbox.Part);
                                        checkbox.Enabled = !checkbox.Checked;
                                    }
                                }
                                break;
                            }

                        case "set":
                        case "otherset":
                            {
                                dbTextbook = _textbookService.GetInstalledTextbook(book.BookId);
                                DBContentsBook dbContentsBook = _textbookService.GetInstalledContentsBook(book.BookId);

                                // ダウンロード完了後のチェックボックスの表示を実情に合わせる
                                if (dbTextbook != null && dbContentsBook != null)
                                {
                                    foreach (var checkbox in this.GetPartCheckboxes(book.BookId))
                                    {
                                        // A set part counts as installed only if its textbook part
                                        // is installed and, when it has a content part, that
                                        // content part is installed too; refreshing needs both
                                        // records to be non-null.
                                        checkbox.Checked = dbTextbook.HavePart.Contains(checkbox.Part) &&
                                                       ((!book.ContainsContentPart(checkbox.Part) || dbContentsBook.HavePart.Contains(checkbox.Part)));
                                        checkbox.Enabled = !checkbox.Checked;
                                    }
                                }
                                break;
                            }
                    }
                }
            }

            // Assigning DialogResult closes the form when it was opened with ShowDialog.
            CancelButton.Text = "終了";
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// 「キャンセル」ボタンを押下した際の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// 「すべて選択」チェックボックス状態変更時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AllSelectCheck_CheckedChanged(object sender, EventArgs e)
        {
            // 内部的な処理で繰り返し呼ばれないように排除する
            if (_isInternalChanging) return;
            try
            {
                // Pushes the AllSelectCheck state to every row; the guard stops
                // BookChaptersCheckedChanged from recomputing AllSelectCheck in the middle of the
                // loop.
                _isInternalChanging = true;
                foreach (var control in ChaptersPanel.Controls)
                {
                    (control as BookChapters).ChangeBookTitleCheck((sender as CheckBox).Checked);
                }
            }
            finally
            {
                _isInternalChanging = false;
            }
        }

        void ChaptersPanel_MouseDown(object sender, MouseEventArgs e)
        {
            // The start point is stored in ChaptersPanel coordinates, so it does not matter which
            // child control was pressed.
            StartMousePositionY = this.GetChaptersPanelY((Control)sender, e.Y);
            // AutoScrollPosition.Y reads back as a negative offset when scrolled, so it is negated
            // into the positive value that the setter expects.
            StartScrollPosition = ChaptersPanel.AutoScrollPosition.Y * -1;
            IsDragging = true;
            ChaptersPanelState.Instance.IsScrolling = false;
        }

        void ChaptersPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (!IsDragging) return;

            // Example: start scroll 100, start Y 300, current Y 260 gives 100 - (260 - 300) = 140,
            // so dragging upward scrolls the content down.
            int scrollY = StartScrollPosition - (GetChaptersPanelY((Control)sender, e.Y) - StartMousePositionY);
            ChaptersPanel.AutoScrollPosition = new Point(ChaptersPanel.AutoScrollPosition.X, scrollY);

            // Movement of more than 3 pixels marks the gesture as a scroll in the shared
            // ChaptersPanelState; the constructor, MouseDown and MouseUp reset it to false.
            if (Math.Abs(this.GetChaptersPanelY((Control)sender, e.Y) - StartMousePositionY) > 3)
            {
                ChaptersPanelState.Instance.IsScrolling = true;
            }
        }

        void ChaptersPanel_MouseUp(object sender, MouseEventArgs e)
        {
            IsDragging = false;
            ChaptersPanelState.Instance.IsScrolling = false;
        }

        void ChaptersPanel_MouseLeave(object sender, EventArgs e)
        {
            // MouseLeave also fires when the pointer moves between child controls, so only leaving
            // ChaptersPanel itself ends the drag.
            if (sender == ChaptersPanel)
            {
                IsDragging = false;
                ChaptersPanelState.Instance.IsScrolling = false;
            }
        }
        #endregion

        #region コントロールレイアウト

        /// <summary>
        /// フォームのサイズを調整します
        /// </summary>
        private void AdjustFormSize()
        {
            // The header's left offset is counted twice to give symmetric margins. Example: X 10
            // and width 468 give 488 wide, and the ButtonPanel bottom 501 + 97 gives 598 high,
            // matching the designer size.
            int componentMarginLeft = HeaderPanel.Location.X;

            this.ClientSize = new Size(
                HeaderPanel.Width + componentMarginLeft * 2
                , ButtonPanel.Location.Y + ButtonPanel.Height);
        }
        #endregion

        /// <summary>
        /// Subscribed in InitializeComponent only through WhenDpiChangedSupported; it recomputes
        /// the client size after a DPI change.
        /// </summary>
        private void SelectTextbookPartForm_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            AdjustFormSize();
        }
    }
}
