/*
 * Implements a single-document text editor window around a WinForms TextBox: it reads a file as
 * bytes, lets Logic choose and apply an encoding and newline form, and writes back through a
 * temporary file that then takes the target's place. While the user types, an 800 ms idle timer
 * takes whole-text undo snapshots and writes a draft file under the per-user folder, so unsaved
 * work lives outside the edited file, and drafts from earlier sessions are offered when the window
 * first shows. Find/replace, go-to-line, zoom, theme and a recent-file list all work on the same
 * TextBox and status bar. Settings are read once during construction and rewritten after each
 * change. Every write to box.Text made by code must be wrapped in the loading flag, or TextChanged
 * would count it as a user edit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenviTo
{
    internal class App : Form
    {
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Forces a garbage collection, then calls SetProcessWorkingSetSize with -1 for both sizes,
        /// which asks Windows to trim this process's working set. Any failure is ignored. It runs
        /// once, two seconds after the window first shows.
        /// </summary>
        static void Trim()
        {
            try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { }
        }
        /// <summary>
        /// Per-user local application-data folder that holds settings.txt and the drafts subfolder.
        /// </summary>
        public static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "text-edit");
        /// <summary>
        /// Draft files live directly in this folder. Retire moves finished ones into its "old"
        /// subfolder.
        /// </summary>
        static string Drafts { get { return Path.Combine(Home, "drafts"); } }

        public readonly TextBox box;
        readonly MenuStrip menu;
        readonly StatusStrip bar;
        public readonly ToolStripStatusLabel posL, countL;
        public readonly ToolStripDropDownButton encB, nlB;

        /// <summary>
        /// FilePath is null for a new, never-saved note. kind and nl are what the next Save encodes
        /// with, so they can differ from what the file on disk uses. fileTime is the disk write
        /// time (UTC) last seen, which CheckOutside compares against. draftFile is only a file name
        /// inside Drafts and is chosen lazily.
        /// </summary>
        public string FilePath;
        public Kind kind = new Kind();
        public string nl = "CRLF";
        public bool Dirty;
        DateTime fileTime;
        string draftFile;

        /// <summary>
        /// undo holds earlier full-text snapshots, oldest first. lastSnap is the text at the latest
        /// snapshot, so any difference between it and box.Text is typing that is not captured yet.
        /// </summary>
        readonly List<string> undo = new List<string>(), redo = new List<string>();
        string lastSnap = "";
        /// <summary>
        /// Restarted on every keystroke, so it ticks only after 800 ms without edits.
        /// </summary>
        readonly Timer idle = new Timer { Interval = 800 };
        /// <summary>
        /// True only while code assigns box.Text, so the TextChanged handler ignores that change.
        /// </summary>
        bool loading;

        bool dark;
        /// <summary>
        /// When set, Msg writes to the status bar instead of a dialog, Open refuses binary files,
        /// Save fails where it would need a file dialog and answers Yes to the unwritable-character
        /// prompt, AskSave always allows closing, and SaveConf writes nothing.
        /// </summary>
        public bool Quiet;
        /// <summary>
        /// Most recent first. SaveConf writes only the first 10.
        /// </summary>
        List<string> recent = new List<string>();

        public App(string path)
        {
            // MaxLength 0 lifts the TextBox's default character limit. HideSelection false keeps a
            // found match highlighted while focus sits in the find box.
            box = new TextBox
            {
                Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both,
                WordWrap = false, AcceptsTab = true, MaxLength = 0, HideSelection = false,
                BorderStyle = BorderStyle.None, Font = new Font("BIZ UDゴシック", 11f)
            };
            menu = new MenuStrip();
            bar = new StatusStrip { SizingGrip = true };
            posL = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            countL = new ToolStripStatusLabel();
            encB = new ToolStripDropDownButton { ShowDropDownArrow = false, ToolTipText = "文字コード（押すと変える）" };
            nlB = new ToolStripDropDownButton { ShowDropDownArrow = false, ToolTipText = "改行の形（押すと変える）" };

            Font = new Font("Yu Gothic UI", 9.5f);
            // KeyPreview lets OnKey see key presses before the focused control does.
            ClientSize = new Size(900, 620); AutoScaleMode = AutoScaleMode.Dpi; AllowDrop = true; KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // findBar and draftBar are created by field initializers, so they already exist when
            // these builders fill them.
            BuildMenu();
            BuildFind();
            BuildDraftBar();
            bar.Items.AddRange(new ToolStripItem[] { posL, countL, nlB, encB });

            var editP = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 0, 0), BackColor = SystemColors.Window };
            editP.Controls.Add(box);
            // Docking is applied from the last-added control backwards. The fill panel is added
            // first so it is laid out last and gets only the space left by the status bar, menu,
            // draft bar and find bar.
            Controls.Add(editP);
            Controls.Add(findBar);
            Controls.Add(draftBar);
            Controls.Add(menu);
            Controls.Add(bar);
            MainMenuStrip = menu;

            // Each encoding is listed twice. The first group only changes the encoding used for
            // the next save and marks the text dirty. The second group rereads the file from disk
            // with that encoding through Reopen.
            foreach (string nm in Kind.Names)
                encB.DropDownItems.Add(new ToolStripMenuItem(nm + " で保存する", null, (o, e) => { kind = Kind.Of(nm); MarkDirty(); Status(); }));
            encB.DropDownItems.Add(new ToolStripSeparator());
            foreach (string nm in Kind.Names)
                encB.DropDownItems.Add(new ToolStripMenuItem("文字化けしたら: " + nm + " で開き直す", null, (o, e) => Reopen(Kind.Of(nm))));
            // Like the first encoding group, choosing a newline form only changes nl for the next
            // save. The text in the box keeps CRLF.
            foreach (string f in new[] { "CRLF", "LF", "CR" })
                nlB.DropDownItems.Add(new ToolStripMenuItem(f + (f == "CRLF" ? "（Windows）" : f == "LF" ? "（Mac・Linux・Web）" : "（古い Mac）"),
                    null, (o, e) => { nl = f; MarkDirty(); Status(); }));

            // A real edit marks the text dirty once, restarts the idle countdown and clears redo,
            // because a new edit branches away from any undone history.
            box.TextChanged += (o, e) => { if (loading) return; if (!Dirty) MarkDirty(); idle.Stop(); idle.Start(); redo.Clear(); };
            box.KeyUp += (o, e) => Status();
            box.MouseUp += (o, e) => Status();
            // Ctrl plus the wheel zooms one point per event, upward for positive Delta.
            box.MouseWheel += (o, e) => { if ((ModifierKeys & Keys.Control) != 0) Zoom(e.Delta > 0 ? 1 : -1); };
            // The snapshot is taken before the draft is written, so undo history and draft always
            // reflect the same text.
            idle.Tick += (o, e) => { idle.Stop(); Snap(); SaveDraft(); Status(); };

            DragEnter += (o, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Only the first dropped file is used. The TextBox registers the same handlers because
            // it covers the form and would otherwise receive the drop itself.
            DragDrop += (o, e) => { string f = ((string[])e.Data.GetData(DataFormats.FileDrop))[0]; if (File.Exists(f)) OpenOrNew(f); };
            box.AllowDrop = true;
            box.DragEnter += (o, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            box.DragDrop += (o, e) => { string f = ((string[])e.Data.GetData(DataFormats.FileDrop))[0]; if (File.Exists(f)) OpenOrNew(f); };

            // Each time the window regains focus, the file is checked for changes made by other
            // programs.
            Activated += (o, e) => CheckOutside();
            // The timer is stopped first so a tick cannot write a draft while the save prompt is
            // open. If AskSave returns false, closing is cancelled. Otherwise this session's draft
            // is retired and the settings, including the recent list, are written.
            FormClosing += (o, e) =>
            {
                idle.Stop();
                if (!AskSave()) { e.Cancel = true; return; }
                DeleteDraft();
                SaveConf();
            };
            KeyDown += OnKey;
            Disposed += (o, e) => { idle.Stop(); idle.Dispose(); };

            // Settings must load before Open, because LoadConf appends stored recent entries and
            // AddRecent then puts the opened path in front of them.
            LoadConf();
            if (path != null) Open(path);
            else { SetText(""); Status(); }
            // The draft bar is checked only once the window is visible. The one-shot 2 s timer
            // stops and disposes itself before trimming memory.
            Shown += (o, e) =>
            {
                ShowDraftsBar();
                box.Focus();
                var t = new Timer { Interval = 2000 };
                t.Tick += (x, y) => { t.Stop(); t.Dispose(); Trim(); };
                t.Start();
            };
        }

        void BuildMenu()
        {
            // Builds a menu item with a shortcut key and click handler.
            Func<string, Keys, EventHandler, ToolStripMenuItem> mk = (t, k, h) => new ToolStripMenuItem(t, null, h) { ShortcutKeys = k };
            var f = new ToolStripMenuItem("ファイル(&F)");
            f.DropDownItems.AddRange(new ToolStripItem[] {
                mk("新しいウィンドウ", Keys.Control | Keys.N, (o, e) => System.Diagnostics.Process.Start(Application.ExecutablePath)),
                mk("開く…", Keys.Control | Keys.O, (o, e) => {
                    // Uses OpenOrNew, so choosing a file from a window that already holds text
                    // starts a new process for it.
                    using (var d = new OpenFileDialog { Filter = "テキスト|*.txt;*.csv;*.tsv;*.log;*.md;*.json;*.xml;*.html;*.css;*.js;*.ini;*.bat;*.ps1;*.py|すべて|*.*" })
                        if (d.ShowDialog(this) == DialogResult.OK) OpenOrNew(d.FileName);
                }),
                mk("保存", Keys.Control | Keys.S, (o, e) => Save(false)),
                mk("名前を付けて保存…", Keys.Control | Keys.Shift | Keys.S, (o, e) => Save(true)),
                new ToolStripSeparator(),
                mk("このファイルの場所を開く", Keys.None, (o, e) => { if (FilePath != null) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + FilePath + "\""); }),
                mk("閉じる", Keys.Control | Keys.W, (o, e) => Close())
            });
            var ed = new ToolStripMenuItem("編集(&E)");
            ed.DropDownItems.AddRange(new ToolStripItem[] {
                mk("元に戻す", Keys.Control | Keys.Z, (o, x) => Undo()),
                mk("やり直す", Keys.Control | Keys.Y, (o, x) => Redo()),
                new ToolStripSeparator(),
                mk("さがす・置きかえ", Keys.Control | Keys.F, (o, x) => ShowFind(false)),
                mk("置きかえ", Keys.Control | Keys.H, (o, x) => ShowFind(true)),
                mk("次をさがす", Keys.F3, (o, x) => FindNext(true)),
                mk("前をさがす", Keys.Shift | Keys.F3, (o, x) => FindNext(false)),
                mk("行へ移動…", Keys.Control | Keys.G, (o, x) => GoLine()),
                new ToolStripSeparator(),
                mk("日時を入れる", Keys.F5, (o, x) => box.SelectedText = DateTime.Now.ToString("yyyy/MM/dd HH:mm")),
                mk("すべて選ぶ", Keys.Control | Keys.A, (o, x) => box.SelectAll())
            });
            var v = new ToolStripMenuItem("表示(&V)");
            // Kept in a variable so the View menu can resync its check mark when it opens, since
            // LoadConf and Open can change WordWrap without going through this item.
            var wrapI = new ToolStripMenuItem("右端で折り返す", null, (o, x) => { box.WordWrap = !box.WordWrap; ((ToolStripMenuItem)o).Checked = box.WordWrap; SaveConf(); }) { ShortcutKeys = Keys.Alt | Keys.Z };
            v.DropDownItems.AddRange(new ToolStripItem[] {
                wrapI,
                mk("大きく", Keys.Control | Keys.Oemplus, (o, x) => Zoom(1)),
                mk("小さく", Keys.Control | Keys.OemMinus, (o, x) => Zoom(-1)),
                mk("暗い画面", Keys.None, (o, x) => { dark = !dark; ((ToolStripMenuItem)o).Checked = dark; Theme(); SaveConf(); })
            });
            v.DropDownOpening += (o, e) => wrapI.Checked = box.WordWrap;
            menu.Items.AddRange(new ToolStripItem[] { f, ed, v });
        }

        void BuildFind()
        {
            var row1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false };
            var row2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false };
            Func<string, EventHandler, Button> mb = (t, h) => { var b = new Button { Text = t, AutoSize = true, Height = 26 }; b.Click += h; return b; };
            row1.Controls.AddRange(new Control[] { new Label { Text = "さがす", Width = 52, Margin = new Padding(0, 6, 0, 0) }, findBox,
                mb("↓ 次", (o, e) => FindNext(true)), mb("↑ 前", (o, e) => FindNext(false)), reChk, caseChk, findMsg });
            row2.Controls.AddRange(new Control[] { new Label { Text = "置きかえ", Width = 52, Margin = new Padding(0, 6, 0, 0) }, repBox,
                mb("1つ置きかえ", (o, e) => ReplaceOne()), mb("全部置きかえ", (o, e) => ReplaceAll()),
                mb("✕", (o, e) => { findBar.Visible = false; box.Focus(); }) });
            // Both rows dock to the top, and the later-added row sits nearer the edge, so row1
            // (search) appears above row2 (replace).
            findBar.Controls.Add(row2); findBar.Controls.Add(row1);

            // The hit count is recomputed whenever the pattern or either option changes.
            findBox.TextChanged += (o, e) => CountHits();
            reChk.CheckedChanged += (o, e) => CountHits();
            caseChk.CheckedChanged += (o, e) => CountHits();
            findBox.KeyDown += (o, e) =>
            {
                // Enter searches forward and Shift+Enter backward. SuppressKeyPress keeps the key
                // from reaching the TextBox.
                if (e.KeyCode == Keys.Return) { FindNext(!e.Shift); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { findBar.Visible = false; box.Focus(); }
            };
            repBox.KeyDown += (o, e) =>
            {
                if (e.KeyCode == Keys.Return) { ReplaceOne(); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { findBar.Visible = false; box.Focus(); }
            };
        }

        /// <summary>
        /// Field initializers run before the constructor body, so BuildFind can already fill these
        /// controls.
        /// </summary>
        public readonly Panel findBar = new Panel { Dock = DockStyle.Bottom, Height = 66, Visible = false, Padding = new Padding(6, 4, 6, 2) };
        public readonly TextBox findBox = new TextBox { Width = 260 }, repBox = new TextBox { Width = 260 };
        public readonly CheckBox reChk = new CheckBox { Text = "正規表現", AutoSize = true }, caseChk = new CheckBox { Text = "大文字・小文字を区別", AutoSize = true };
        readonly Label findMsg = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(8, 6, 0, 0) };

        void BuildDraftBar()
        {
            var open = new Button { Text = "開く", AutoSize = true, Location = new Point(0, 4) };
            var drop = new Button { Text = "捨てる", AutoSize = true, Location = new Point(0, 4) };
            draftBar.Controls.AddRange(new Control[] { draftMsg, open, drop });
            // Keeps both buttons right-aligned: drop sits 10 px from the right edge and open 6 px
            // to its left.
            draftBar.Resize += (o, e) => { drop.Left = draftBar.Width - drop.Width - 10; open.Left = drop.Left - open.Width - 6; };
            open.Click += (o, e) => { draftBar.Visible = false; OpenDrafts(); };
            // Retires every draft except this window's own, moving them into the old folder.
            drop.Click += (o, e) => { draftBar.Visible = false; foreach (var f in OtherDrafts()) Retire(f); };
        }
        public readonly Panel draftBar = new Panel { Dock = DockStyle.Top, Height = 34, Visible = false, BackColor = Color.FromArgb(255, 241, 200) };
        readonly Label draftMsg = new Label { AutoSize = true, Location = new Point(10, 9) };

        /// <summary>
        /// Reuses this window only when it is an untouched new note. Otherwise the path, quoted,
        /// goes to a new process of the same executable.
        /// </summary>
        public void OpenOrNew(string path)
        {
            if (FilePath == null && !Dirty && box.TextLength == 0) { Open(path); return; }
            System.Diagnostics.Process.Start(Application.ExecutablePath, "\"" + path + "\"");
        }

        public bool Open(string path, Kind force = null)
        {
            byte[] b;
            try
            {
                var fi = new FileInfo(path);
                // Refuses files over 100 MB. The shift by 20 gives whole megabytes: 157,286,400
                // bytes shows as 150.
                if (fi.Length > 100L * 1048576) { Msg("100 MB より大きいファイルは開けません（" + (fi.Length >> 20) + " MB）"); return false; }
                b = File.ReadAllBytes(path);
                fileTime = fi.LastWriteTimeUtc;
            }
            catch (Exception e) { Msg("開けませんでした: " + e.Message); return false; }
            // force skips detection. Reopen and CheckOutside pass a Kind so a chosen encoding is
            // kept.
            Kind k = force ?? Logic.Detect(b);
            // A binary file is refused outright in Quiet mode and otherwise only after the user
            // confirms. A confirmed one is decoded as Shift_JIS.
            if (k.Binary && (Quiet || MessageBox.Show(this, "文字のファイルではないようです（画像や exe など）。それでも開きますか？", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK))
                return false;
            if (k.Binary) k = Kind.Of("Shift_JIS");
            string t = Logic.Decode(b, k);
            // nl comes from the decoded text, while the box always gets CRLF. Save converts back
            // to nl through Logic.Encode.
            FilePath = path; kind = k; nl = Logic.Newline(t);
            SetText(Logic.ToCrlf(t));
            Dirty = false;
            // A reload or reopen drops the edits, so the draft that held them is retired first.
            DeleteDraft();
            // A fresh draft name is picked for this file. Nothing is written until an edit
            // happens.
            draftFile = Logic.DraftName(path, DateTime.Now);
            // Files over 30 MB open read-only with wrapping off. Undo, Redo and ReplaceAll all
            // return early on a read-only box.
            bool big = b.Length > 30L * 1048576;
            box.ReadOnly = big;
            if (big) box.WordWrap = false;
            Status();
            AddRecent(path);
            // These notes are set after Status because Status overwrites posL.
            if (big) posL.Text = "大きいファイルなので読むだけで開きました（さがす・コピーはできます）";
            else if (Logic.Mixed(t)) posL.Text = "改行の形が混ざっています。保存すると " + nl + " にそろえます";
            return true;
        }

        void Reopen(Kind k)
        {
            // A note with no file only changes the encoding used when saving. There is nothing to
            // reread.
            if (FilePath == null) { kind = k; Status(); return; }
            if (Dirty && !Quiet && MessageBox.Show(this, "直した所は消えます。" + k.Name + " で開き直しますか？", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            Open(FilePath, k);
        }

        /// <summary>
        /// Returns true only when the text reached disk. AskSave passes this result on as
        /// permission to close.
        /// </summary>
        public bool Save(bool asNew)
        {
            string path = FilePath;
            if (asNew || path == null)
            {
                using (var d = new SaveFileDialog
                {
                    Filter = "テキスト (*.txt)|*.txt|すべて (*.*)|*.*",
                    FileName = path != null ? Path.GetFileName(path) : FirstLineName(),
                    InitialDirectory = path != null ? Path.GetDirectoryName(path) : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                })
                {
                    // In Quiet mode, any save that needs a dialog fails.
                    if (Quiet || d.ShowDialog(this) != DialogResult.OK) return false;
                    path = d.FileName;
                }
            }
            // Yes replaces kind with a default-constructed Kind, the same value a new window
            // starts with. No keeps kind and leaves the listed characters to Logic.Encode. Cancel
            // aborts the save.
            var bad = Logic.Unwritable(box.Text, kind);
            if (bad.Count > 0)
            {
                DialogResult r = Quiet ? DialogResult.Yes : MessageBox.Show(this,
                    kind.Name + " では書けない字があります: " + string.Join(" ", bad) +
                    "\n\n「はい」で UTF-8 に変えて保存（ふつうはこちら）、「いいえ」で ? に置きかえて " + kind.Name + " のまま保存します。",
                    Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (r == DialogResult.Cancel) return false;
                if (r == DialogResult.Yes) kind = new Kind();
            }
            try
            {
                // The bytes go to a sibling temporary file first. File.Replace swaps it over an
                // existing file and File.Move names a new one, so a failed write leaves the target
                // as it was.
                string tmp = path + ".solsavik-tmp";
                File.WriteAllBytes(tmp, Logic.Encode(box.Text, kind, nl));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                // Records the time of this save so CheckOutside does not treat it as an outside
                // change.
                fileTime = new FileInfo(path).LastWriteTimeUtc;
            }
            catch (Exception e) { Msg("保存できませんでした: " + e.Message + "（「名前を付けて保存」で別の場所へ）"); return false; }
            // The draft for the old state is retired, and a new draft name is taken for the
            // possibly new path.
            DeleteDraft();
            FilePath = path;
            draftFile = Logic.DraftName(path, DateTime.Now);
            Dirty = false;
            Status();
            AddRecent(path);
            posL.Text = "保存しました（" + kind.Name + "・" + nl + "）";
            return true;
        }

        /// <summary>
        /// Suggests a file name from the first non-blank line, or from a fixed default word when
        /// there is none. It strips the characters Windows forbids in names and keeps at most 30
        /// characters. Example: "  Shopping: eggs/milk " becomes "Shopping eggsmilk.txt".
        /// </summary>
        string FirstLineName()
        {
            string l = (box.Lines.FirstOrDefault(x => x.Trim().Length > 0) ?? "メモ").Trim();
            l = Regex.Replace(l, @"[\\/:*?""<>|]", "");
            return (l.Length > 30 ? l.Substring(0, 30) : l) + ".txt";
        }

        /// <summary>
        /// Returns true when closing may go ahead. On No it writes the draft even if clean, then
        /// retires it and clears draftFile, so the closing handler's DeleteDraft has nothing left
        /// to move.
        /// </summary>
        bool AskSave()
        {
            if (!Dirty || Quiet) return true;
            DialogResult r = MessageBox.Show(this, (FilePath == null ? "新しいメモ" : Path.GetFileName(FilePath)) + " を保存しますか？\n（「いいえ」でも、次に開いた時に下書きから戻せます）",
                "ネコメモ帳", MessageBoxButtons.YesNoCancel);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) return Save(false);
            SaveDraft(true);
            DeleteDraft();
            draftFile = null;
            return true;
        }

        /// <summary>
        /// fileTime is updated before any prompt, so a declined reload is not asked about again on
        /// the next activation. A clean buffer is reloaded silently, and the caret is restored but
        /// clamped to the new length.
        /// </summary>
        void CheckOutside()
        {
            if (FilePath == null || !File.Exists(FilePath)) return;
            DateTime t;
            try { t = new FileInfo(FilePath).LastWriteTimeUtc; } catch { return; }
            if (t == fileTime) return;
            fileTime = t;
            if (!Dirty) { int p = box.SelectionStart; Open(FilePath, kind); box.SelectionStart = Math.Min(p, box.TextLength); box.ScrollToCaret(); posL.Text = "ほかのアプリで書きかわったので読み直しました"; return; }
            if (MessageBox.Show(this, "ほかのアプリでこのファイルが書きかわりました。読み直しますか？（ここで直した所は消えます）", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                Open(FilePath, kind);
        }

        public void SaveDraft(bool force = false)
        {
            // Writes only when there are unsaved edits, unless forced. The text is packed by
            // Logic.DraftPack together with the path, encoding and newline form, and written as
            // UTF-8 without a BOM. Errors are swallowed.
            if (!Dirty && !force) return;
            if (draftFile == null) draftFile = Logic.DraftName(FilePath, DateTime.Now);
            try
            {
                Directory.CreateDirectory(Drafts);
                File.WriteAllText(Path.Combine(Drafts, draftFile), Logic.DraftPack(FilePath, kind, nl, box.Text), new UTF8Encoding(false));
            }
            catch { }
        }

        void DeleteDraft()
        {
            if (draftFile != null) Retire(Path.Combine(Drafts, draftFile));
        }

        /// <summary>
        /// Moves a draft into Drafts\old with a timestamp prefix. It then deletes files there whose
        /// last-write and creation times are both more than 7 days old. All errors are ignored.
        /// </summary>
        static void Retire(string f)
        {
            try
            {
                if (!File.Exists(f)) return;
                string old = Path.Combine(Drafts, "old");
                Directory.CreateDirectory(old);
                string to = Path.Combine(old, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Path.GetFileName(f));
                File.Move(f, to);
                foreach (string o in Directory.GetFiles(old))
                    if (File.GetLastWriteTime(o) < DateTime.Now.AddDays(-7))
                        if (File.GetCreationTime(o) < DateTime.Now.AddDays(-7)) File.Delete(o);
            }
            catch { }
        }

        IEnumerable<string> OtherDrafts()
        {
            if (!Directory.Exists(Drafts)) return new string[0];
            string mine = draftFile ?? "";
            // This count includes the current process, so a value above 1 means another copy of
            // the editor is running.
            int procs = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath)).Length;
            // 別のネコメモ帳が動いている時は拾わない（下書きごとゴミ箱行きになるのを防ぐ）
            if (procs > 1) return new string[0];
            // This window's own draft is excluded by a case-insensitive name comparison.
            return Directory.GetFiles(Drafts, "*.txt").Where(f => !Path.GetFileName(f).Equals(mine, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        void ShowDraftsBar()
        {
            var ds = OtherDrafts().ToList();
            if (ds.Count == 0) return;
            draftMsg.Text = "保存していないメモが " + ds.Count + " 件あります（前に閉じた・止まった時の下書き）";
            draftBar.Visible = true;
        }

        /// <summary>
        /// The first draft that unpacks is loaded here, but only if this window is an untouched new
        /// note. Each other draft opens in its own process through --draft. Unreadable or malformed
        /// drafts are skipped.
        /// </summary>
        void OpenDrafts()
        {
            var ds = OtherDrafts().ToList();
            bool first = true;
            foreach (string f in ds)
            {
                string raw;
                try { raw = File.ReadAllText(f); } catch { continue; }
                string p, n, t; Kind k;
                if (!Logic.DraftUnpack(raw, out p, out k, out n, out t)) continue;
                if (first && FilePath == null && !Dirty && box.TextLength == 0)
                {
                    first = false;
                    FilePath = p; kind = k; nl = n; SetText(t);
                    // Adopting the draft's name means later autosaves overwrite that same draft
                    // instead of starting another. The text is marked dirty because it was never
                    // saved to its file.
                    draftFile = Path.GetFileName(f);
                    MarkDirty();
                    if (p != null && File.Exists(p)) fileTime = new FileInfo(p).LastWriteTimeUtc;
                    Status();
                    posL.Text = "下書きから戻しました。保存すると元のファイルに書きます";
                }
                else System.Diagnostics.Process.Start(Application.ExecutablePath, "--draft \"" + f + "\"");
            }
        }

        /// <summary>
        /// Entry point for a process started with --draft. It loads that draft the same way as the
        /// first draft in OpenDrafts.
        /// </summary>
        public void OpenDraftFile(string f)
        {
            string raw;
            try { raw = File.ReadAllText(f); } catch { return; }
            string p, n, t; Kind k;
            if (!Logic.DraftUnpack(raw, out p, out k, out n, out t)) return;
            FilePath = p; kind = k; nl = n; SetText(t);
            draftFile = Path.GetFileName(f);
            MarkDirty();
            if (p != null && File.Exists(p)) fileTime = new FileInfo(p).LastWriteTimeUtc;
            Status();
        }

        /// <summary>
        /// Loading new text resets undo and redo, so history never crosses files. lastSnap starts
        /// equal to the text.
        /// </summary>
        void SetText(string t)
        {
            loading = true;
            box.Text = t;
            loading = false;
            undo.Clear(); redo.Clear(); lastSnap = t;
            box.SelectionStart = 0;
            box.ScrollToCaret();
        }

        /// <summary>
        /// Pushes the previous snapshot only when the text changed. Oldest entries are dropped
        /// while there are more than 300, or more than 40M characters in total, but at least one
        /// entry is always kept.
        /// </summary>
        void Snap()
        {
            string now = box.Text;
            if (now == lastSnap) return;
            undo.Add(lastSnap);
            lastSnap = now;
            long total = undo.Sum(x => (long)x.Length);
            while (undo.Count > 1 && (undo.Count > 300 || total > 40L * 1048576)) { total -= undo[0].Length; undo.RemoveAt(0); }
        }

        public void Undo()
        {
            if (box.ReadOnly) return;
            // Pending typing is snapshotted first, so one undo returns to the state before that
            // typing. The current text then moves to redo.
            idle.Stop(); Snap();
            if (undo.Count == 0) return;
            redo.Add(lastSnap);
            Put(undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
        }
        public void Redo()
        {
            if (box.ReadOnly || redo.Count == 0) return;
            // No snapshot is needed here, because any typing since the last undo would have
            // cleared redo through TextChanged.
            undo.Add(lastSnap);
            Put(redo[redo.Count - 1]);
            redo.RemoveAt(redo.Count - 1);
        }
        /// <summary>
        /// Swaps in a history text and places the caret at the first character that differs.
        /// Example: going from "abcd" to "abXd" puts the caret at 2.
        /// </summary>
        void Put(string t)
        {
            string now = box.Text;
            int p = 0;
            while (p < now.Length && p < t.Length && now[p] == t[p]) p++;
            loading = true;
            box.Text = t;
            loading = false;
            lastSnap = t;
            box.SelectionStart = Math.Min(p, t.Length);
            box.ScrollToCaret();
            MarkDirty();
            SaveDraft(false);
            Status();
        }

        void ShowFind(bool rep)
        {
            findBar.Visible = true;
            // A selection seeds the search only if it is shorter than 200 characters and contains
            // no newline.
            if (box.SelectionLength > 0 && box.SelectionLength < 200 && !box.SelectedText.Contains("\n"))
                findBox.Text = box.SelectedText;
            (rep && findBox.TextLength > 0 ? repBox : findBox).Focus();
            findBox.SelectAll();
            CountHits();
        }

        Regex Re()
        {
            return Logic.Pattern(findBox.Text, reChk.Checked, caseChk.Checked);
        }

        /// <summary>
        /// An empty pattern clears the message. A null regex from Logic.Pattern is reported as a
        /// malformed pattern.
        /// </summary>
        void CountHits()
        {
            if (findBox.TextLength == 0) { findMsg.Text = ""; return; }
            Regex re = Re();
            if (re == null) { findMsg.Text = "⚠ 正規表現の書き方がちがいます"; return; }
            try { findMsg.Text = re.Matches(box.Text).Count + " 件"; }
            catch (RegexMatchTimeoutException) { findMsg.Text = "⚠ 時間がかかりすぎます"; }
        }

        public bool FindNext(bool down)
        {
            // With the bar hidden and no pattern, F3 opens the bar instead of searching.
            if (!findBar.Visible && findBox.TextLength == 0) { ShowFind(false); return false; }
            Regex re = Re();
            if (re == null) return false;
            string t = box.Text;
            Match m = null;
            try
            {
                if (down)
                {
                    // Searching starts after the current selection, so the match already selected
                    // is skipped. At the end it wraps to the top.
                    m = re.Match(t, Math.Min(t.Length, box.SelectionStart + box.SelectionLength));
                    if (!m.Success) { m = re.Match(t, 0); if (m.Success) posL.Text = "最後まで来たので、上から"; }
                }
                else
                {
                    // Backward search lists every match and takes the last one that starts before
                    // the selection. If none does, it wraps to the last match in the text.
                    var all = re.Matches(t).Cast<Match>().ToList();
                    m = all.LastOrDefault(x => x.Index < box.SelectionStart) ?? all.LastOrDefault();
                }
            }
            catch (RegexMatchTimeoutException) { findMsg.Text = "⚠ 時間がかかりすぎます"; return false; }
            if (m == null || !m.Success) { findMsg.Text = "見つかりません"; return false; }
            box.Select(m.Index, m.Length);
            box.ScrollToCaret();
            Status();
            return true;
        }

        /// <summary>
        /// Replaces only when the whole selection is a match of the pattern, tested on the selected
        /// text alone. m.Result expands substitutions such as $1. It then moves to the next match
        /// and refreshes the count.
        /// </summary>
        void ReplaceOne()
        {
            Regex re = Re();
            if (re == null) return;
            if (box.SelectionLength > 0)
            {
                Match m;
                try { m = re.Match(box.SelectedText); }
                catch (RegexMatchTimeoutException) { findMsg.Text = "⚠ 時間がかかりすぎます"; return; }
                if (m.Success && m.Length == box.SelectionLength) box.SelectedText = m.Result(repBox.Text);
            }
            FindNext(true);
            CountHits();
        }

        public int ReplaceAll()
        {
            Regex re = Re();
            if (re == null || box.ReadOnly) return 0;
            int n = 0;
            // Snap first turns any pending typing into its own undo step. Pushing the pre-replace
            // text then makes a single Ctrl+Z restore the text as it was before the replacement.
            Snap();
            string t;
            // n counts the matches as the evaluator runs, and zero matches leave the text
            // untouched.
            try { t = re.Replace(box.Text, m => { n++; return m.Result(repBox.Text); }); }
            catch (RegexMatchTimeoutException) { findMsg.Text = "⚠ 時間がかかりすぎます"; return 0; }
            if (n == 0) { findMsg.Text = "見つかりません"; return 0; }
            undo.Add(lastSnap);
            loading = true; box.Text = t; loading = false;
            lastSnap = t;
            MarkDirty(); SaveDraft(false);
            findMsg.Text = n + " か所を置きかえました（Ctrl+Z で戻せます）";
            Status();
            return n;
        }

        void GoLine()
        {
            using (var f = new Form { Text = "行へ移動", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(260, 44), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                // The line number is bounded by the line count and starts at the caret's current
                // line, element 0 of Logic.Pos.
                var n = new NumericUpDown { Minimum = 1, Maximum = Logic.Lines(box.Text), Value = Logic.Pos(box.Text, box.SelectionStart)[0], Location = new Point(10, 10), Width = 140 };
                var ok = new Button { Text = "移動", DialogResult = DialogResult.OK, Location = new Point(160, 8) };
                f.Controls.Add(n); f.Controls.Add(ok);
                f.AcceptButton = ok;
                f.Shown += (o, e) => { n.Select(0, n.Text.Length); n.Focus(); };
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    box.SelectionStart = Logic.LineStart(box.Text, (int)n.Value);
                    box.SelectionLength = 0;
                    box.ScrollToCaret();
                    Status();
                }
            }
        }

        /// <summary>
        /// Only the title changes here. Status refreshes the rest of the bar.
        /// </summary>
        void MarkDirty() { Dirty = true; Text = Logic.Title(FilePath, true); }
        public void Status()
        {
            // Everything is recomputed from the full text on each call, and that happens after
            // every key and mouse release.
            Text = Logic.Title(FilePath, Dirty);
            string all = box.Text;
            int[] p = Logic.Pos(all, box.SelectionStart);
            posL.Text = p[0] + " 行、" + p[1] + " 桁" + (box.SelectionLength > 0 ? "（" + Logic.Chars(box.SelectedText) + " 字を選択）" : "");
            countL.Text = Logic.Chars(all).ToString("N0") + " 字・" + Logic.Lines(all).ToString("N0") + " 行";
            encB.Text = kind.Name;
            nlB.Text = nl;
        }

        void Zoom(int d)
        {
            // Size is clamped to 7–48 pt, so 48 plus 1 stays 48.
            float s = Math.Max(7f, Math.Min(48f, box.Font.Size + d));
            box.Font = new Font(box.Font.FontFamily, s);
            SaveConf();
        }

        void Theme()
        {
            // The parent panel is painted too, so its padding matches the text area.
            box.BackColor = box.Parent.BackColor = dark ? Color.FromArgb(32, 30, 28) : SystemColors.Window;
            box.ForeColor = dark ? Color.FromArgb(230, 225, 215) : SystemColors.WindowText;
        }

        void Msg(string s) { if (Quiet) posL.Text = s; else MessageBox.Show(this, s, "ネコメモ帳"); }

        void OnKey(object o, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && findBar.Visible) { findBar.Visible = false; box.Focus(); e.Handled = true; }
            // Ctrl+Z in the box runs this window's snapshot undo. SuppressKeyPress keeps the
            // TextBox from also applying its own undo.
            if (e.Control && e.KeyCode == Keys.Z && box.Focused) { Undo(); e.SuppressKeyPress = true; }
        }

        // ---- 設定 ----
        static string Conf { get { return Path.Combine(Home, "settings.txt"); } }

        /// <summary>
        /// Without a settings file, the dark theme follows the Windows AppsUseLightTheme value.
        /// Otherwise each line is key=value with a non-empty key, unknown keys are ignored, and
        /// recent entries keep file order.
        /// </summary>
        void LoadConf()
        {
            try
            {
                if (!File.Exists(Conf))
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                        if (k != null && k.GetValue("AppsUseLightTheme") is int v && v == 0) { dark = true; Theme(); }
                    return;
                }
                foreach (string ln in File.ReadAllLines(Conf))
                {
                    int i = ln.IndexOf('=');
                    if (i < 1) continue;
                    string key = ln.Substring(0, i), val = ln.Substring(i + 1);
                    if (key == "wrap") box.WordWrap = val == "1";
                    else if (key == "size" && float.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s)) box.Font = new Font(box.Font.FontFamily, Math.Max(7f, Math.Min(48f, s)));
                    else if (key == "dark") { dark = val == "1"; Theme(); }
                    else if (key == "recent" && val.Length > 0) recent.Add(val);
                }
            }
            catch { }
        }

        void SaveConf()
        {
            if (Quiet) return;
            try
            {
                Directory.CreateDirectory(Home);
                string[] a = new[] { "wrap=" + (box.WordWrap ? 1 : 0), "size=" + box.Font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture), "dark=" + (dark ? 1 : 0) };
                // The fixed keys come first, followed by up to 10 recent entries, most recent
                // first.
                File.WriteAllLines(Conf, a.Concat(recent.Take(10).Select(r => "recent=" + r)));
            }
            catch { }
        }

        /// <summary>
        /// Drops any existing entry for the path (compared case-insensitively) and puts it first.
        /// </summary>
        void AddRecent(string p)
        {
            recent.RemoveAll(x => x.Equals(p, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, p);
        }

        [STAThread]
        static int Main(string[] args)
        {
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --selftest with at least one more argument runs SelfTest.Run and returns its exit
            // code without showing a window.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
            App form;
            if (args.Length >= 2 && args[0] == "--draft")
            {
                form = new App(null);
                form.OpenDraftFile(args[1]);
            }
            else form = new App(args.Length > 0 && File.Exists(args[0]) ? args[0] : null);
            Application.Run(form);
            return 0;
        }
    }
}
