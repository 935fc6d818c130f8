/*
 * Converts between file bytes and editor text. Detect picks a Kind from raw bytes, Decode turns
 * bytes into a string without its BOM, and Encode writes text back with the chosen newline style
 * and the preamble when Bom is set. Before a save to a legacy code page, Unwritable reports the
 * characters that cannot be stored. The remaining helpers count characters and lines, map text
 * offsets to line and column, build the search Regex, and name, pack and unpack draft files whose
 * header holds path, Kind name and newline style.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenviTo
{
    /// <summary>
    /// ファイルの文字の形式。
    /// </summary>
    public class Kind
    {
        /// <summary>
        /// Defaults describe UTF-8 without BOM, so a bare new Kind() is the fallback everywhere an
        /// encoding is not recognised.
        /// </summary>
        public string Name = "UTF-8";
        public int CodePage = 65001;
        public bool Bom;
        /// <summary>
        /// Set only by Detect when the bytes hold NUL characters that do not fit the UTF-16
        /// pattern.
        /// </summary>
        public bool Binary;

        /// <summary>
        /// Each entry is a name that Kind.Of maps to a distinct Kind; plain "UTF-8" reaches Of's
        /// default branch.
        /// </summary>
        public static readonly string[] Names =
        {
            "UTF-8", "UTF-8 (BOM付き)", "Shift_JIS", "EUC-JP", "UTF-16 LE", "UTF-16 BE"
        };

        /// <summary>この形式で使う文字の調べ方。strict は「書けない文字を見つける」ためのもの。</summary>
        public Encoding Enc(bool strict = false)
        {
            // Builds a fresh Encoding on every call. For UTF-8 and UTF-16 the Bom flag controls
            // whether GetPreamble returns bytes, and strict makes invalid data throw instead of
            // being replaced.
            switch (CodePage)
            {
                case 65001: return new UTF8Encoding(Bom, strict);
                case 1200: return new UnicodeEncoding(false, Bom, strict);
                case 1201: return new UnicodeEncoding(true, Bom, strict);
                default:
                    // Non-strict legacy code pages use the default replacement fallbacks, so
                    // decoding never fails and unmappable characters come out as substitutes.
                    if (!strict) return Encoding.GetEncoding(CodePage);
                    return Encoding.GetEncoding(CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
        }

        public static Kind Of(string name)
        {
            // Any unknown name, including plain "UTF-8", yields the default Kind, whose Name stays
            // "UTF-8" rather than the name passed in.
            switch (name)
            {
                case "UTF-8 (BOM付き)": return new Kind { Name = name, Bom = true };
                case "Shift_JIS": return new Kind { Name = name, CodePage = 932 };
                case "EUC-JP": return new Kind { Name = name, CodePage = 51932 };
                case "UTF-16 LE": return new Kind { Name = name, CodePage = 1200, Bom = true };
                case "UTF-16 BE": return new Kind { Name = name, CodePage = 1201, Bom = true };
                default: return new Kind();
            }
        }
    }

    public static class Logic
    {
        /// <summary>
        /// 開く時に、ファイルの文字の形式を見分ける。
        /// BOM があったらそれ。なかったら中を見て、だめなら順に試して、
        /// 最後は SJIS にする。
        /// </summary>
        public static Kind Detect(byte[] b)
        {
            // BOMs are checked first, so a file with a BOM is never run through the guessing steps
            // below.
            int n = b.Length;
            if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return new Kind { Name = "UTF-8 (BOM付き)", Bom = true };
            if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return new Kind { Name = "UTF-16 LE", CodePage = 1200, Bom = true };
            if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return new Kind { Name = "UTF-16 BE", CodePage = 1201, Bom = true };

            // NUL が1つおきなら UTF-16、それ以外で NUL があればテキストではない
            int chk = Math.Min(n, 16000), lower = 0, upper = 0;
            // Counts NUL bytes at even and odd offsets over the first 16000 bytes. Example:
            // "hello, world" in UTF-16 LE is 24 bytes with 12 NULs, all at odd offsets, so upper
            // 12 > 24/5 = 4 and lower 0 give UTF-16 LE.
            for (int i = 0; i < chk; i++)
            {
                if (b[i] != 0) continue;
                if (i % 2 == 0) lower++; else upper++;
            }
            if (chk >= 4 && upper > chk / 5 && lower == 0) return new Kind { Name = "UTF-16 LE", CodePage = 1200 };
            if (chk >= 4 && lower > chk / 5 && upper == 0) return new Kind { Name = "UTF-16 BE", CodePage = 1201 };
            // NULs in any other pattern mark the file as binary, ahead of all the code-page tests.
            if (lower + upper > 0) return new Kind { Name = "文字でないファイル", Binary = true };

            bool ascii = true;
            for (int i = 0; i < n; i++) if (b[i] >= 0x80) { ascii = false; break; }
            if (ascii) return new Kind();
            // Valid UTF-8 wins over the Japanese code pages, so a file that decodes cleanly as
            // UTF-8 is never guessed as Shift_JIS or EUC-JP.
            if (CanDecode(65001, b, 0)) return new Kind();

            bool sjis = CanDecode(932, b, 0), euc = CanDecode(51932, b, 0);
            // When both Japanese code pages accept the bytes, each decoding is scored, and EUC-JP
            // is chosen only on a strictly higher score; a tie goes to Shift_JIS.
            if (sjis && euc)
            {
                string asSjis = Encoding.GetEncoding(932).GetString(b), asEuc = Encoding.GetEncoding(51932).GetString(b);
                return JpScore(asEuc) > JpScore(asSjis) ? Kind.Of("EUC-JP") : Kind.Of("Shift_JIS");
            }
            if (sjis) return Kind.Of("Shift_JIS");
            if (euc) return Kind.Of("EUC-JP");
            // Bytes that neither code page accepts still open as Shift_JIS, whose non-strict
            // decoding substitutes the bad bytes.
            return Kind.Of("Shift_JIS");
        }

        /// <summary>
        /// Returns false when any byte is invalid, because the exception fallback makes GetString
        /// throw.
        /// </summary>
        private static bool CanDecode(int cp, byte[] b, int start)
        {
            try
            {
                var e = Encoding.GetEncoding(cp, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                e.GetString(b, start, b.Length - start);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Adds 2 for each hiragana, katakana, 、, 。 or ー, adds 1 for each common kanji, and
        /// subtracts 2 for each half-width katakana, so the decoding that reads as ordinary
        /// Japanese scores higher.
        /// </summary>
        private static int JpScore(string s)
        {
            int v = 0;
            foreach (char c in s)
            {
                if (c >= '\u3041' && c <= '\u3093' || c >= '\u30A1' && c <= '\u30F6' || c == '\u3001' || c == '\u3002' || c == '\u30FC') v += 2;
                else if (c >= '\u4E00' && c <= '\u9FA5') v += 1;
                else if (c >= '\uFF61' && c <= '\uFF9F') v -= 2;
            }
            return v;
        }

        /// <summary>ファイルの中身を文字に。BOM は取る。</summary>
        public static string Decode(byte[] b, Kind k)
        {
            string t = k.Enc().GetString(b);
            // GetString keeps a leading U+FEFF, so it is removed here. Encode adds the preamble
            // back when Bom is set.
            return t.Length > 0 && t[0] == '\uFEFF' ? t.Substring(1) : t;
        }

        /// <summary>
        /// 改行の形（いちばん多いもの。同じ数なら CRLF）。
        /// </summary>
        public static string Newline(string s)
        {
            int crlf = 0, lf = 0, cr = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // A CR directly followed by LF counts once as CRLF, and i skips the LF so it is
                // not also counted as a lone LF.
                if (s[i] == '\r') { if (i + 1 < s.Length && s[i + 1] == '\n') { crlf++; i++; } else cr++; }
                else if (s[i] == '\n') lf++;
            }
            if (crlf == 0 && lf == 0 && cr == 0) return "CRLF";
            // Text with no line breaks, or a tie that involves CRLF, reports CRLF. A tie between
            // CR and LF alone gives LF; for example "a\nb\r\n" has one CRLF and one LF, so the
            // result is CRLF.
            if (crlf >= lf && crlf >= cr) return "CRLF";
            return cr > lf ? "CR" : "LF";
        }

        /// <summary>改行の種類が混ざっている？</summary>
        public static bool Mixed(string s)
        {
            int crlf = Regex.Matches(s, @"\r\n").Count;
            // Subtracting the CRLF count leaves only lone LF and lone CR. Example: "a\r\nb\nc\r\n"
            // gives 2 CRLF, 1 LF and 0 CR, which is two kinds, so the result is true.
            int lf = s.Count(c => c == '\n') - crlf;
            int cr = s.Count(c => c == '\r') - crlf;
            int kinds = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
            return kinds > 1;
        }

        /// <summary>改行をいったん CR+LF に。形をそろえるだけなので \r でも \r\r でも。</summary>
        public static string ToCrlf(string s) { return Regex.Replace(s, @"\r\n|\r|\n", "\r\n"); }

        /// <summary>文字の中身の改行を、その形に変える。</summary>
        public static string ToNewline(string s, string nl)
        {
            // Normalising to CRLF first means the single replacement below cannot leave doubled
            // breaks. Any nl other than "LF" or "CR" keeps CRLF.
            string crlf = ToCrlf(s);
            if (nl == "LF") return crlf.Replace("\r\n", "\n");
            if (nl == "CR") return crlf.Replace("\r\n", "\r");
            return crlf;
        }

        /// <summary>文字をファイルの中身に。BOM が要るなら先につける。</summary>
        public static byte[] Encode(string text, Kind k, string nl)
        {
            var body = k.Enc().GetBytes(ToNewline(text, nl));
            var pre = k.Bom ? k.Enc().GetPreamble() : new byte[0];
            return pre.Concat(body).ToArray();
        }

        /// <summary>
        /// この文字の組み合わせで書けない文字（絵文字など）。
        /// どれか混じると、この文字の組み合わせには保存できない。
        /// UTF-8・UTF-16 は何でも書ける。
        /// </summary>
        public static List<string> Unwritable(string text, Kind k)
        {
            var miss = new List<string>();
            // UTF-8 and UTF-16 can store every string, so they skip the per-character check.
            if (k.CodePage == 65001 || k.CodePage == 1200 || k.CodePage == 1201) return miss;
            var e = k.Enc(true);
            // 書けない文字を、同じものは1つにして 10 個まで返す
            foreach (string g in TextElements(text))
            {
                // Line breaks are skipped so they never appear in the reported list.
                if (g == "\r" || g == "\n") continue;
                // Encoding per text element lets a surrogate pair such as an emoji be tested, and
                // reported, as one string.
                try { e.GetBytes(g); }
                catch (Exception)
                {
                    if (!miss.Contains(g)) miss.Add(g);
                    if (miss.Count >= 10) break;
                }
            }
            return miss;
        }

        /// <summary>「文字」ごとに切る（絵文字は1文字として数える）。</summary>
        private static IEnumerable<string> TextElements(string s)
        {
            var te = StringInfo.GetTextElementEnumerator(s);
            while (te.MoveNext()) yield return (string)te.Current;
        }

        /// <summary>文字数（改行はかぞえない・絵文字もそろえる）。</summary>
        public static int Chars(string s)
        {
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Skipping low surrogates counts a surrogate pair once. Example: "😺a\r\nb" gives
                // 3.
                if (c == '\r' || c == '\n' || char.IsLowSurrogate(c)) continue;
                n++;
            }
            return n;
        }

        /// <summary>行数。空のファイルでも「1行」。</summary>
        public static int Lines(string s)
        {
            if (s.Length == 0) return 1;
            int n = 1;
            // Counts LF only, so a trailing line break adds one more, empty line. "a\nb\n" gives
            // 3.
            for (int i = 0; i < s.Length; i++) if (s[i] == '\n') n++;
            return n;
        }

        /// <summary>その位置の行と桁（1からはじまり）。</summary>
        public static int[] Pos(string s, int index)
        {
            int line = 1, col = 1;
            // An index past the end is clamped to the text length.
            int end = Math.Min(index, s.Length);
            for (int i = 0; i < end; i++)
            {
                if (s[i] == '\n') { line++; col = 1; }
                else if (s[i] != '\r') col++;
            }
            return new[] { line, col };
        }

        /// <summary>何行目のはじまりは何文字目？（移動のため・1からはじまり）</summary>
        public static int LineStart(string s, int line)
        {
            if (line <= 1) return 0;
            int n = 1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\n') { n++; if (n == line) return i + 1; }
            }
            return s.Length;
        }

        /// <summary>
        /// 探す文字を、正規表現か・大文字小文字を見分けるかで作る。
        /// 正規表現が壊れている時は null。探す時間は2秒まで。
        /// </summary>
        public static Regex Pattern(string q, bool regex, bool caseSensitive)
        {
            // An empty query returns null, the same result as a broken pattern.
            if (string.IsNullOrEmpty(q)) return null;
            // Plain queries are escaped so their characters match literally. Multiline lets ^ and
            // $ match at each line, and matching that runs past two seconds throws
            // RegexMatchTimeoutException.
            try { return new Regex(regex ? q : Regex.Escape(q), (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2)); }
            catch (ArgumentException) { return null; }
        }

        // ------------------------------------------------------------
        //  下書き（保存していない所が落ちても戻せるように）
        //  1ファイルに下書き1つ。名前は「ファイルの場所から」作る。
        //  新しいメモは、作った時間から名前を作る。
        // ------------------------------------------------------------
        public static string DraftName(string path, DateTime now)
        {
            // Unsaved documents are named from the creation time down to milliseconds.
            if (string.IsNullOrEmpty(path)) return "new_" + now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
            uint h = 2166136261;
            // The path is lowercased before hashing, so the same path written in different letter
            // case maps to the same draft. The uint arithmetic wraps on overflow, and the hash is
            // written as 8 hex digits.
            foreach (char ch in path.ToLowerInvariant()) { h ^= ch; h = h * 16777619; }
            return "f_" + h.ToString("x8") + ".txt";
        }

        // 1行目は ファイルの場所・文字の形式・改行（タブで区切る）、2行目から中身
        public static string DraftPack(string path, Kind k, string nl, string text)
        {
            // A null path is written as an empty first field. The text follows the first LF
            // unchanged, including any CRLF it contains.
            return (path ?? "") + "\t" + k.Name + "\t" + nl + "\n" + text;
        }

        /// <summary>
        /// Returns false when there is no LF or the header does not have exactly three
        /// tab-separated fields. In that case text and path stay null, and the caller should not
        /// use them.
        /// </summary>
        public static bool DraftUnpack(string raw, out string path, out Kind k, out string nl, out string text)
        {
            path = null; k = new Kind(); nl = "CRLF"; text = null;
            int nl0 = raw.IndexOf('\n');
            if (nl0 < 0) return false;
            var head = raw.Substring(0, nl0).Split('\t');
            if (head.Length != 3) return false;
            // An empty path field means a draft of a document that was never saved.
            path = head[0].Length > 0 ? head[0] : null;
            k = Kind.Of(head[1]);
            // Any newline value other than LF or CR becomes CRLF.
            nl = (head[2] == "LF" || head[2] == "CR") ? head[2] : "CRLF";
            text = raw.Substring(nl0 + 1);
            return true;
        }

        /// <summary>題名の決まりごと（「● 名前 - ネコメモ帳」）。</summary>
        public static string Title(string path, bool dirty)
        {
            // A null or empty path shows the new-memo label. Otherwise only the file name is
            // shown, not its folder.
            return (dirty ? "● " : "") + (string.IsNullOrEmpty(path) ? "新しいメモ" : Path.GetFileName(path)) + " - ネコメモ帳";
        }
    }
}
