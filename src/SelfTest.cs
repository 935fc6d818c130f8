/*
 * Runs scripted end-to-end checks of the App window and Logic, prints an OK or NG line for each,
 * and returns the number of failures. It creates a scratch folder under args[1] and points
 * App.Home into it so that drafts and settings stay isolated. It then writes sample files, opens
 * them in off-screen App windows, and drives the windows through public members and, by
 * reflection, through private methods. The order of steps matters: the draft left by one window is
 * recovered by the next, and one window is reused across the open and save checks. The scratch
 * folder is deleted at the end, while the screenshot is kept in args[1].
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace RenviTo
{
    /// <summary>機械の試験（--selftest）。args[1] の下に試験用のフォルダを作り、画面の絵も残す。</summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Places the window far off-screen and hides it from the taskbar, then pumps messages once
        /// so the load and show handlers have run before any check reads its state.
        /// </summary>
        private static App New(string path)
        {
            var a = new App(path)
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-5000, -5000),	// 画面のそと
                ShowInTaskbar = false,
                Quiet = true
            };
            a.Show(); Application.DoEvents();
            return a;
        }

        private static void Type(App a, string s)
        {
            a.box.SelectedText = s; Application.DoEvents();
            a.Undo(); a.Redo();
        }

        /// <summary>メニューの項目を押す。</summary>
        private static void Pick(ToolStripDropDownItem b, string text)
        {
            // First throws when no item has exactly this text, so a renamed menu item stops the
            // run with an exception rather than an NG line.
            b.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// args[1] must name an existing folder. The return value is 0 only when every check
        /// passed.
        /// </summary>
        public static int Run(string[] args)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int ng = 0;
            // Each check prints its result, and a false condition adds one to ng.
            Action<bool, string> check = (cond, what) => { Console.WriteLine((cond ? "OK " : "NG ") + what); if (!cond) ng++; };

            string tmp = Path.Combine(args[1], "renvito_test");
            // Removing a previous run's folder keeps the draft counts below starting from zero.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            // This must be set before the first App is created, so that drafts and settings never
            // reach the real home folder.
            App.Home = Path.Combine(tmp, "home");			// 下書きは試験用のフォルダに

            // 試験のファイル：SJIS・CRLF と UTF-8・LF
            string f1 = Path.Combine(tmp, "見積_sjis.txt");
            // The expected file after the save is this text with the appended line, still in
            // Shift_JIS with CRLF breaks.
            File.WriteAllBytes(f1, Encoding.GetEncoding(932).GetBytes("株式会社ネコ 御中\r\n合計 1,200円\r\n"));
            string f2 = Path.Combine(tmp, "readme_lf.md");
            File.WriteAllBytes(f2, Encoding.UTF8.GetBytes("# タイトル\nline2\n"));

            // --- Shift_JIS のファイルを開いて直して保存
            var a = New(f1);
            Console.WriteLine("開くまで " + sw.ElapsedMilliseconds + " ms");
            check(a.kind.Name == "Shift_JIS" && a.nl == "CRLF" && a.box.Text.StartsWith("株式会社ネコ"),
                  "Shift_JIS を見分けて開く（" + a.encB.Text + "・" + a.nlB.Text + "）");
            // Moving the caret to the end makes SelectedText append the new line after the last
            // CRLF.
            a.box.SelectionStart = a.box.TextLength;
            a.box.SelectedText = "担当: 山田";
            check(a.Dirty && a.Text.StartsWith("●"), "直すと題に ●");
            check(a.Save(false) && !a.Dirty, "保存");
            check(Encoding.GetEncoding(932).GetString(File.ReadAllBytes(f1)) == "株式会社ネコ 御中\r\n合計 1,200円\r\n担当: 山田",
                  "Shift_JIS・CRLF のまま保存");
            // SJIS で書けない文字を足すと UTF-8 で保存
            a.box.SelectedText = "😺"; a.Save(false);
            // The emoji cannot be stored in Shift_JIS, so the save is expected to switch the Kind
            // to UTF-8 rather than lose it.
            check(a.kind.Name == "UTF-8" && File.ReadAllText(f1, Encoding.UTF8).EndsWith("山田😺"),
                  "Shift_JIS で書けない絵文字は UTF-8 に変えて保存");
            a.Close();

            // --- LF のファイルは LF のまま（画面の中は CRLF）
            var b = New(f2);
            // The box holds CRLF while nl remembers LF, and the save converts back to LF.
            check(b.nl == "LF" && b.kind.Name == "UTF-8" && b.box.Text.Contains("\r\n"),
                  "LF のファイルは LF と出す（画面の中は CRLF）");
            b.box.SelectionStart = b.box.TextLength;
            b.box.SelectedText = "line3"; b.Save(false);
            check(Encoding.UTF8.GetString(File.ReadAllBytes(f2)) == "# タイトル\nline2\nline3",
                  "LF のまま保存");

            // --- 元に戻す・やり直す
            b.box.SelectionStart = b.box.TextLength;
            // Snap is called after each letter so that every letter becomes its own undo step. Two
            // undos from "ABC" leave only "A".
            foreach (var s in new[] { "A", "B", "C" })
            {
                b.box.SelectedText = s;
                typeof(App).GetMethod("Snap", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, null);
            }
            b.Undo(); b.Undo();
            check(b.box.Text.EndsWith("line3A"), "2段 元に戻す");
            b.Redo();
            check(b.box.Text.EndsWith("line3AB"), "やり直す");

            // --- 置きかえる
            b.findBox.Text = "line"; b.repBox.Text = "行";
            // Only "line2" and "line3" contain "line", so ReplaceAll must report exactly 2.
            check(b.ReplaceAll() == 2 && b.box.Text.Contains("行2") && !b.box.Text.Contains("line"),
                  "全部置きかえ（2か所）");
            // One Undo reverses the whole replace-all as a single step.
            b.Undo();
            check(b.box.Text.Contains("line2"), "置きかえも元に戻せる");

            // --- 正規表現でさがす
            b.reChk.Checked = true;
            // Starting at offset 0, the first regex match forward is "line2".
            b.findBox.Text = "line\\d"; b.box.SelectionStart = 0;
            check(b.FindNext(true) && b.box.SelectedText == "line2", "正規表現でさがす");

            // --- 下書きに残す
            b.box.SelectedText = "保存していない";
            // The text is now changed and not saved, so exactly one draft file is expected, named
            // from f2's path.
            b.SaveDraft(false);
            var drafts = Directory.GetFiles(Path.Combine(App.Home, "drafts"), "*.txt");
            check(drafts.Length == 1, "直した所は下書きに残る");

            // 保存も下書き消しもせずに落ちる
            b.Dispose();
            check(Directory.GetFiles(Path.Combine(App.Home, "drafts"), "*.txt").Length == 1,
                  "落ちた時（保存も下書き消しもせず閉じた）は下書きが残る");

            // 次に開くと下書きのお知らせが出て、そこから戻せる
            var c = New(null);
            Application.DoEvents();
            check(c.draftBar.Visible, "次に開くと「保存していないメモ」の帯");
            typeof(App).GetMethod("OpenDrafts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, null);
            // Restoring must reattach the draft to f2 and mark the document dirty, so that the
            // following Save writes f2 and removes the draft.
            check(c.box.Text.Contains("保存していない") && c.FilePath == f2 && c.Dirty,
                  "下書きから戻す（元のファイルにつながる）");
            c.Save(false);
            check(Directory.GetFiles(Path.Combine(App.Home, "drafts"), "*.txt").Length == 0,
                  "保存したら下書きは片付く");
            c.Close();

            // --- ほかで書きかわったファイル
            var d = New(f2);
            File.WriteAllText(f2, "外で書いた");
            // Setting the write time ahead makes sure the change is seen even on file systems with
            // coarse timestamps.
            File.SetLastWriteTimeUtc(f2, DateTime.UtcNow.AddSeconds(5));                            // 時間を先に進めて、確かに新しくする
            // CheckOutside is called directly, without waiting for a timer, and is expected to
            // replace the box contents with the file's new text.
            typeof(App).GetMethod("CheckOutside", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, null);
            check(d.box.Text == "外で書いた", "ほかで書きかわったら読み直す");
            d.Close();

            // --- exe は開かない
            string exe = Path.Combine(tmp, "x.exe");
            File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A, 0, 0, 1, 2 });
            var e = New(null);
            // Open must refuse the file and leave the empty window without a path.
            check(!e.Open(exe, null) && e.FilePath == null, "exe は開かない");
            e.Close();

            // --- 文字化けしたら開き直す
            string euc = Path.Combine(tmp, "euc.txt");
            // These bytes are reused below as the EUC-JP sample for Detect.
            byte[] eucBytes = Encoding.GetEncoding(51932).GetBytes("ねこのメモ帳です。今日は晴れ。");
            File.WriteAllBytes(euc, eucBytes);
            var r = New(euc);
            Pick(r.encB, "文字化けしたら: Shift_JIS で開き直す");
            // Reopening must decode the same bytes with Shift_JIS, so the box equals the Shift_JIS
            // reading of the EUC-JP bytes.
            check(r.box.Text == Encoding.GetEncoding(932).GetString(eucBytes) && r.encB.Text == "Shift_JIS",
                  "EUC-JP のファイルを Shift_JIS で開き直す");
            r.Close();

            // --- 保存する文字コードと改行を選ぶ
            string u16 = Path.Combine(tmp, "u16.txt");
            // WriteAllText writes UTF-8 without a BOM, so the file starts as UTF-8 with CRLF
            // before the menu choices change both.
            File.WriteAllText(u16, "あ\r\nい");
            var u = New(u16);
            Pick(u.encB, "UTF-16 LE で保存する");
            Pick(u.nlB, "LF（Mac・Linux・Web）");
            u.Save(false);
            // The expected bytes are the UTF-16 LE preamble followed by the text with its break
            // converted to a lone LF.
            check(File.ReadAllBytes(u16).SequenceEqual(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("あ\nい"))),
                  "UTF-16 LE・LF を選んで保存");
            u.Close();

            // --- 前をさがす・1つ置きかえ・正規表現の書きまちがい
            var q = New(null);
            q.box.Text = "cat1 (dog) cat2";
            q.reChk.Checked = true; q.findBox.Text = @"cat(\d)"; q.repBox.Text = "C$1";
            q.box.Select(0, 0);
            // Nothing starts before the caret, so the previous match wraps to the last one.
            bool wrapped = q.FindNext(false) && q.box.SelectionStart == 11;
            var replaceOne = typeof(App).GetMethod("ReplaceOne", BindingFlags.NonPublic | BindingFlags.Instance);
            // "cat1 (" holds a match but is not one, so it stays; "cat1" alone is replaced.
            q.box.Select(0, 6); replaceOne.Invoke(q, null);
            bool kept = q.box.Text == "cat1 (dog) cat2";
            q.box.Select(0, 4); replaceOne.Invoke(q, null);
            check(wrapped && kept && q.box.Text == "C1 (dog) cat2",
                  "前をさがすは最後に回る・1つ置きかえは選んだ所が丸ごと当たる時だけ $1 を広げて置きかえる");
            // "(" is an invalid regex while reChk is checked, so Pattern returns null. The find
            // label should warn, and FindNext should return false.
            q.findBox.Text = "(";
            var msg = (Label)typeof(App).GetField("findMsg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(q);
            check(msg.Text.StartsWith("⚠") && !q.FindNext(true), "正規表現の書きまちがいは ⚠ と出して、さがさない");
            q.Close();

            // --- 行へ移動（行のはじまりと、行・桁）
            check(Logic.LineStart("ab\r\ncd", 9) == 6 && Logic.Pos("ab\r\ncd", 3)[1] == 3,
                  "最後より後ろの行は終わりへ・CRLF の CR は桁に数えない");

            // --- 文字コードを見分ける
            Func<byte[], string> kindOf = x => Logic.Detect(x).Name;
            // The two plain UTF-16 samples carry no BOM, so they exercise the NUL-position rule in
            // Detect. ASCII-only bytes fall through to UTF-8.
            check(kindOf(new byte[] { 0xEF, 0xBB, 0xBF, 0x61 }) == "UTF-8 (BOM付き)"
                  && kindOf(new byte[] { 0xFF, 0xFE, 0x6D, 0x30, 0x53, 0x30 }) == "UTF-16 LE"
                  && kindOf(new byte[] { 0xFE, 0xFF, 0x30, 0x6D, 0x30, 0x53 }) == "UTF-16 BE"
                  && kindOf(Encoding.Unicode.GetBytes("hello, world")) == "UTF-16 LE"
                  && kindOf(Encoding.BigEndianUnicode.GetBytes("hello, world")) == "UTF-16 BE"
                  && kindOf(eucBytes) == "EUC-JP"
                  && kindOf(Encoding.ASCII.GetBytes("plain text")) == "UTF-8",
                  "BOM・BOM なしの UTF-16・EUC-JP・ASCII を見分ける");

            // --- 改行が混ざったファイル
            string mixed = Path.Combine(tmp, "mixed.txt");
            // Two CRLF and one LF make CRLF the majority, so the save is expected to turn the lone
            // LF into CRLF.
            File.WriteAllText(mixed, "a\r\nb\nc\r\n");
            var m = New(mixed);
            // The mixed-newline notice has to be read before Save, which makes the breaks uniform.
            bool told = m.posL.Text.Contains("混ざっています");
            m.Save(false);
            check(told && File.ReadAllText(mixed) == "a\r\nb\r\nc\r\n", "改行が混ざっていると知らせ、保存でそろえる");
            m.Close();

            // --- 設定（settings.txt）は次に開いた時に効く
            string conf = Path.Combine(App.Home, "settings.txt");
            // App.Home may not exist yet at this point, since no earlier step created it directly.
            Directory.CreateDirectory(App.Home);
            // The line without '=' comes first: were it not skipped, no later line would apply.
            File.WriteAllText(conf, "no equals sign\nwrap=1\nsize=60\ndark=1\n");
            var st = New(null);
            // size=60 is above the limit, so the font is expected to be clamped to 48 points.
            check(st.box.WordWrap && st.box.Font.Size == 48f && st.box.BackColor == Color.FromArgb(32, 30, 28),
                  "設定の折り返し・大きさ（48 まで）・暗い画面が効く");
            st.Close();
            // Deleting the settings file keeps these options out of the windows opened later.
            File.Delete(conf);

            // --- --draft で下書きを開く
            string dr = Path.Combine(tmp, "draft.txt"), bad = Path.Combine(tmp, "bad_draft.txt");
            // The draft names f2 but says EUC-JP and LF, so restoring must take Kind and newline
            // from the header rather than detecting them from f2.
            File.WriteAllText(dr, Logic.DraftPack(f2, Kind.Of("EUC-JP"), "LF", "下書き\r\nです"));
            // A header with only two fields makes DraftUnpack fail, and the window's state must
            // stay exactly as the previous draft left it.
            File.WriteAllText(bad, "two\tfields\nbody");
            var dd = New(null);
            dd.OpenDraftFile(dr);
            bool restored = dd.FilePath == f2 && dd.kind.Name == "EUC-JP" && dd.nl == "LF" && dd.box.Text == "下書き\r\nです" && dd.Dirty;
            dd.OpenDraftFile(bad);
            check(restored && dd.FilePath == f2 && dd.box.Text == "下書き\r\nです",
                  "--draft の下書きを戻す・形のちがう下書きでは何も変えない");
            dd.Close();

            // --- 開く：空の窓は使い回す・100 MB を超えたら開かない
            string huge = Path.Combine(tmp, "huge.log");
            // A sparse file: its length is over 100 MB without writing the bytes.
            using (var fs = File.Create(huge)) fs.SetLength(101L * 1048576);
            var o = New(null);
            // Open must refuse a file over 100 MB and say so in the status label.
            bool refused = !o.Open(huge) && o.posL.Text.Contains("100 MB");
            // The window is still empty, so OpenOrNew is expected to load f2 into it rather than
            // open another window.
            o.OpenOrNew(f2);
            check(refused && o.FilePath == f2, "空の窓で開く・100 MB を超えるファイルは開かない");
            File.Delete(huge);

            // --- 保存：1行目から名前を出す・書けない時は知らせる
            o.box.Text = "\r\n  a/b:c*?\r\n2行目";
            string name = (string)typeof(App).GetMethod("FirstLineName", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
            // The folder does not exist, so Save must return false and report the failure in the
            // status label.
            o.FilePath = Path.Combine(tmp, "no_such_dir", "x.txt");
            check(name == "abc.txt" && !o.Save(false) && o.posL.Text.StartsWith("保存できませんでした"),
                  "名前は1行目から（使えない字は除く）・保存できない時は知らせる");
            o.Close();

            // --- 編集・表示のメニューとステータスバー
            var v = New(null);
            // The menu order is fixed: index 1 is Edit and index 2 is View.
            var edit = (ToolStripDropDownItem)v.MainMenuStrip.Items[1];
            var view = (ToolStripDropDownItem)v.MainMenuStrip.Items[2];
            string before = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
            Pick(edit, "日時を入れる");
            // Either the minute before or the minute after the insert is accepted, in case the
            // clock rolls over between the two reads.
            bool dated = v.box.Text == before || v.box.Text == DateTime.Now.ToString("yyyy/MM/dd HH:mm");
            Pick(edit, "すべて選ぶ");
            check(dated && v.box.SelectionLength == v.box.TextLength, "日時を入れる・すべて選ぶ");
            // 45 steps in each direction are more than enough to reach the 48 and 7 point limits
            // from the default size.
            for (int i = 0; i < 45; i++) Pick(view, "大きく");
            float largest = v.box.Font.Size;
            for (int i = 0; i < 45; i++) Pick(view, "小さく");
            Pick(view, "右端で折り返す"); Pick(view, "暗い画面");
            check(largest == 48f && v.box.Font.Size == 7f && v.box.WordWrap && v.box.BackColor == Color.FromArgb(32, 30, 28),
                  "大きさは 7〜48 pt・折り返し・暗い画面");
            // The cat is one character made of two UTF-16 units; line breaks are not counted.
            v.box.Text = "😺a\r\nb"; v.box.Select(5, 1); v.Status();
            check(v.posL.Text == "2 行、1 桁（1 字を選択）" && v.countL.Text == "3 字・2 行", "ステータスバーの行・桁・字数・行数");
            v.Close();

            // --- 大きいログ
            string big = Path.Combine(tmp, "big.log");
            // 200000 lines of log text give a file of several megabytes. The test expects it to
            // open editable; the time it takes is printed. Both big files open in a window that
            // is not shown, since Mono's TextBox measures every glyph when a window first shows.
            File.WriteAllText(big, string.Concat(Enumerable.Repeat("2026-10-26 19:00:00 INFO ネコが通りました id=12345\r\n", 200000)));
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            // The window is never shown, so this measures only loading time. The text must be over
            // 5,000,000 characters and still editable.
            var f = new App(big) { Quiet = true };
            Console.WriteLine("  " + (new FileInfo(big).Length >> 20) + " MB を開くまで " + sw2.ElapsedMilliseconds
                    + " ms・メモリ " + (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 >> 20) + " MB");
            check(f.box.TextLength > 5000000 && !f.box.ReadOnly,
                  "大きいログ（" + (new FileInfo(big).Length >> 20) + " MB）も開けて直せる");
            f.Dispose();

            // 3 倍にすると読むだけ
            File.AppendAllText(big, File.ReadAllText(big) + File.ReadAllText(big));
            var h = new App(big) { Quiet = true };
            check(h.box.ReadOnly && h.posL.Text.Contains("読むだけ"),
                  "30 MB を超えたら読むだけ（" + (new FileInfo(big).Length >> 20) + " MB）");
            h.Dispose();

            // --- 画面の絵
            string doc = Path.Combine(tmp, "お見積り.txt");
            File.WriteAllBytes(doc, Encoding.GetEncoding(932).GetBytes(
                        "株式会社ネコ 御中\r\n\r\nお見積り（2026年10月26日）\r\n\r\n・爪とぎ\u3000\u3000\u3000\u30003 個\u3000\u30001,200円\r\n・キャットタワー\u30001 台\u3000\u30008,800円\r\n\r\n合計\u300010,000円（税込）\r\n\r\nどうぞよろしくお願いいたします。\r\n"));
            // Every window before this point has saved its draft or discarded it, so no draft file
            // should remain.
            var left = Directory.GetFiles(Path.Combine(App.Home, "drafts"), "*.txt");
            check(left.Length == 0,
                  "余計な下書きがない（" + string.Join(",", left.Select(Path.GetFileName)) + "）");
            var g = New(doc);
            g.findBox.Text = "円";
            // ShowFind opens the find bar so that the screenshot includes it, with "円" as the
            // search text.
            typeof(App).GetMethod("ShowFind", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(g, new object[] { false });
            g.box.Focus(); g.box.Select(g.box.Text.IndexOf("1,200円"), 6);
            g.Status(); Application.DoEvents();
            // The image is saved in args[1], outside the scratch folder, so it survives the
            // cleanup below.
            using (var bmp = new Bitmap(g.Width, g.Height)) { g.DrawToBitmap(bmp, new Rectangle(0, 0, g.Width, g.Height)); bmp.Save(Path.Combine(args[1], "text_edit.png")); }
            g.Dirty = false; g.Close();

            // Cleanup errors are ignored, so they cannot change the reported result.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
