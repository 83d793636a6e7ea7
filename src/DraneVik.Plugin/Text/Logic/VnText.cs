/*
 * Converts and classifies Vietnamese text in the legacy TCVN3 and VNI encodings, where each legacy
 * byte is stored as the character with the same code. TCVN3 uses one byte-to-letter table, read
 * forward for decoding and reversed for encoding. VNI replaces some letters with single characters
 * and writes others as a vowel followed by a mark character, which VniToUnicode composes with NFC.
 * FontName and FontEncoding infer the encoding from a font or SHX file name, while HasVietUnicode,
 * SurelyUnicode, LooksVni and LooksTcvn3 guess it from the text itself. StripMarks reduces letters
 * to bare letters one character at a time for accent-insensitive search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Text.Logic
{
    /// <summary>Kiểm tra và biến đổi bộ mã tiếng Việt: TCVN3 (font .VnXxx),
    /// VNI (font VNI-xxx) và Unicode. Chỉ thao tác trên chuỗi.</summary>
    public static class VnText
    {
        // byte TCVN3 ↔ ký tự dựng sẵn Unicode
        private static readonly Dictionary<byte, char> TcvnMap = BuildTcvn();

        /// <summary>
        /// Entries in the loop are two hex digits followed by the letter. Set keeps only the first
        /// character of the letter string, and a repeated byte would overwrite the earlier entry.
        /// </summary>
        private static Dictionary<byte, char> BuildTcvn()
        {
            var m = new Dictionary<byte, char>();
            void Set(int code, string ch) => m[(byte)code] = ch[0];
            Set(0xA1, "Ă"); Set(0xA2, "Â"); Set(0xA3, "Ê"); Set(0xA4, "Ô"); Set(0xA5, "Ơ"); Set(0xA6, "Ư");
            Set(0xA7, "Đ"); Set(0xA8, "ă"); Set(0xA9, "â"); Set(0xAA, "ê"); Set(0xAB, "ô"); Set(0xAC, "ơ"); Set(0xAD, "ư"); Set(0xAE, "đ");
            foreach (string t in new[] {
                "B5à","B6ả","B7ã","B8á","B9ạ","BBằ","BCẳ","BDẵ","BEắ","C6ặ",
                "C7ầ","C8ẩ","C9ẫ","CAấ","CBậ","CCè","CEẻ","CFẽ","D0é","D1ẹ",
                "D2ề","D3ể","D4ễ","D5ế","D6ệ","D7ì","D8ỉ","DCĩ","DDí","DEị",
                "DFò","E1ỏ","E2õ","E3ó","E4ọ","E5ồ","E6ổ","E7ỗ","E8ố","E9ộ",
                "EAờ","EBở","ECỡ","EDớ","EEợ","EFù","F1ủ","F2ũ","F3ú","F4ụ",
                "F5ừ","F6ử","F7ữ","F8ứ","F9ự","FAỳ","FBỷ","FCỹ","FDý","FEỵ" })
                Set(Convert.ToInt32(t.Substring(0, 2), 16), t.Substring(2));
            return m;
        }
        /// <summary>
        /// Built from TcvnMap, which must therefore be declared above it. ToDictionary throws if
        /// two bytes share a letter, so each letter must appear only once in the table.
        /// </summary>
        private static readonly Dictionary<char, byte> TcvnReverse =
            TcvnMap.ToDictionary(p => p.Value, p => p.Key);

        // Ký tự Windows-1258 nằm ngoài Latin-1 ↔ byte tương ứng của nó.
        private static readonly Dictionary<char, byte> Cp1258Extra = new Dictionary<char, byte>
        {
            ['Ă'] = 0xC3, ['̀'] = 0xCC, ['Đ'] = 0xD0, ['̉'] = 0xD2, ['Ơ'] = 0xD5, ['Ư'] = 0xDD, ['̃'] = 0xDE,
            ['ă'] = 0xE3, ['́'] = 0xEC, ['đ'] = 0xF0, ['̣'] = 0xF2, ['ơ'] = 0xF5, ['ư'] = 0xFD,
        };

        /// <summary>Byte legacy của một ký tự: dải A0-FF giữ nguyên, ký tự Windows-1258
        /// quy về byte của nó (nếu cho phép); -1 nếu không có.</summary>
        private static int LegacyByte(char c, bool allow1258) =>
            c >= 0xA0 && c <= 0xFF ? c : (allow1258 && Cp1258Extra.TryGetValue(c, out byte b) ? b : -1);

        /// <summary>Giải mã byte → ký tự theo TCVN3 (không đụng các byte còn lại).</summary>
        public static string Tcvn3Decode(byte[] bytes)
        {
            // Bytes missing from the table become the character with the same code, so ASCII
            // passes through.
            var sb = new StringBuilder(bytes.Length);
            foreach (byte b in bytes) sb.Append(TcvnMap.TryGetValue(b, out char c) ? c : (char)b);
            return sb.ToString();
        }

        public static string Tcvn3ToUnicode(string s, bool upper = false)
        {
            // If the text already holds Vietnamese letters found only in Unicode, its Windows-1258
            // letters are taken as Unicode too and left alone; otherwise they are first turned
            // back into their byte. Characters from A0 to FF are always looked up as bytes.
            bool allow1258 = !HasVietUnicode(s, true);
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                int b = LegacyByte(c, allow1258);
                sb.Append(b >= 0 && TcvnMap.TryGetValue((byte)b, out char u) ? u : c);
            }
            string res = sb.ToString();
            // Uppercasing is invariant and covers the whole result, ASCII included.
            return upper
                ? res.ToUpper(CultureInfo.InvariantCulture)
                : res;
        }

        /// <summary>Chuyển Unicode → TCVN3: ký tự có trong bảng được thay bằng byte TCVN3;
        /// chữ hoa không có mã TCVN3 được hạ thường (đếm vào <paramref name="lowered"/>);
        /// còn lại giữ nguyên.</summary>
        public static string UnicodeToTcvn3(string s, out int lowered)
        {
            lowered = 0;
            var sb = new StringBuilder(s.Length);
            // Composing first lets decomposed input match the precomposed letters in the table;
            // the loop then reads the composed string, whose length may differ from s.
            string n = s.Normalize(NormalizationForm.FormC);
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (c < 128) { sb.Append(c); continue; }
                // A mapped letter is written as the character whose code is its TCVN3 byte.
                if (TcvnReverse.TryGetValue(c, out byte b)) { sb.Append((char)b); continue; }
                char lc = char.ToLowerInvariant(c);
                // A capital with no TCVN3 byte of its own falls back to its lowercase letter when
                // that is mapped, e.g. "Ấ" is written as the byte for "ấ" and lowered grows by 1.
                if (lc != c && TcvnReverse.TryGetValue(lc, out b))
                {
                    sb.Append((char)b); lowered++;
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // VNI: ký tự thay thế đơn (ô=ơ, ö=ư, ñ=đ, …)
        private static readonly Dictionary<char, char> VniSingle = new Dictionary<char, char>
        {
            ['ô'] = 'ơ', ['ö'] = 'ư', ['ñ'] = 'đ', ['ì'] = 'ì', ['í'] = 'í', ['æ'] = 'ỉ', ['ó'] = 'ĩ', ['ò'] = 'ị', ['î'] = 'ỵ',
            ['Ô'] = 'Ơ', ['Ö'] = 'Ư', ['Ñ'] = 'Đ', ['Ì'] = 'Ì', ['Í'] = 'Í', ['Æ'] = 'Ỉ', ['Ó'] = 'Ĩ', ['Ò'] = 'Ị', ['Î'] = 'Ỵ',
        };
        private static readonly Dictionary<char, string> VniMarks = BuildVniMarks();

        private static Dictionary<char, string> BuildVniMarks()
        {
            var m = new Dictionary<char, string>
            {
                ['â'] = "\u0302", ['ê'] = "\u0306", ['ø'] = "\u0300", ['ù'] = "\u0301", ['û'] = "\u0309", ['õ'] = "\u0303", ['ï'] = "\u0323",
                ['á'] = "\u0302\u0301", ['à'] = "\u0302\u0300", ['å'] = "\u0302\u0309", ['ã'] = "\u0302\u0303", ['ä'] = "\u0323\u0302",
                ['é'] = "\u0306\u0301", ['è'] = "\u0306\u0300", ['ú'] = "\u0306\u0309", ['ü'] = "\u0306\u0303", ['ë'] = "\u0323\u0306",
            };
            // Keys are copied with ToList because adding to the dictionary while enumerating its
            // keys would throw; each uppercase mark character gets the same combining sequence as
            // its lowercase form.
            foreach (var k in m.Keys.ToList()) m[char.ToUpperInvariant(k)] = m[k]; // dấu trên chữ hoa giống chữ thường
            return m;
        }
        /// <summary>
        /// Vowels that may carry a VNI mark character, including ơ and ư produced by single
        /// substitution. i is not among them, so a mark character after i is left as it is.
        /// </summary>
        private static bool VniBase(char c) =>
            "aeouyAEOUY".IndexOf(c) >= 0 || c == 'ơ' || c == 'ư' || c == 'Ơ' || c == 'Ư';

        /// <summary>Giải mã VNI → Unicode: ký tự thay thế đơn, và nguyên âm + ký tự dấu
        /// ghép thành chữ dựng sẵn.</summary>
        public static string VniToUnicode(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Single substitution runs first, so "ö" becomes "ư" before the mark test.
                char b = VniSingle.TryGetValue(c, out char u) ? u : c;
                string frag;
                // A base followed by a mark character is composed and both are consumed, e.g. "ö"
                // then "ø" gives ư plus a combining grave, which composes to "ừ". Only one
                // following character is consumed, so two-mark results come from single mark
                // characters such as "á". A mark character with no base before it stays as its
                // Latin-1 character.
                if (VniBase(b) && i + 1 < s.Length && VniMarks.TryGetValue(s[i + 1], out frag))
                {
                    string normalized = (b + frag).Normalize(NormalizationForm.FormC);
                    i++;
                    sb.Append(normalized);
                }
                else sb.Append(b);
            }
            return sb.ToString();
        }

        /// <summary>Tên phông/file SHX: bỏ đường dẫn và phần mở rộng phông đã biết
        /// (.shx, .ttf, .ttc, .otf); dấu chấm đầu (.VnArial) giữ nguyên.</summary>
        public static string FontName(string font)
        {
            // Example: "C:/Fonts/VNI-Times.ttf" gives "VNI-Times".
            string name = font.Trim();
            int slash = name.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0) name = name.Substring(slash + 1);
            // For ".VnArial" the whole name counts as the extension; it is not a known one, so the
            // leading dot stays.
            string ext = Path.GetExtension(name).ToLowerInvariant();
            bool knownExt = ext == ".shx" || ext == ".ttf" || ext == ".ttc" || ext == ".otf";
            // The length test keeps a bare ".shx" from becoming empty.
            if (knownExt && name.Length > ext.Length) name = name.Substring(0, name.Length - ext.Length);
            return name;
        }

        /// <summary>Bộ mã của phông/file SHX: .VnXxx và Vn*.shx là TCVN3 (tên kết thúc
        /// bằng H là bản chữ hoa), VNI-xxx là VNI, còn lại là không legacy.</summary>
        public static VnLegacy FontEncoding(string? font)
        {
            if (string.IsNullOrWhiteSpace(font)) return VnLegacy.None;
            string name = FontName(font);
            // Here the trailing H must be uppercase, so ".VnTimeH" is Tcvn3Upper and ".VnTimeh" is
            // Tcvn3.
            if (name.StartsWith(".Vn", StringComparison.OrdinalIgnoreCase))
                return name.EndsWith("H", StringComparison.Ordinal) ? VnLegacy.Tcvn3Upper : VnLegacy.Tcvn3;
            if (name.StartsWith("VNI-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("VNI ", StringComparison.OrdinalIgnoreCase))
                return VnLegacy.Vni;
            // A name starting with Vn also counts as TCVN3 when the raw string ends in .shx, or is
            // a bare name of at most eight characters with no space or dot, e.g. "VnArial.shx" or
            // "vntime".
            if ((font.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ||
                 (!font.Contains(' ') && font.IndexOf('.') < 0 && name.Length <= 8)) &&
                name.StartsWith("Vn", StringComparison.OrdinalIgnoreCase))
                return VnLegacy.Tcvn3;
            // Vn fonts given as .ttf files test the trailing H without regard to case.
            if (font.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && name.StartsWith("Vn", StringComparison.OrdinalIgnoreCase))
                return name.EndsWith("H", StringComparison.OrdinalIgnoreCase) ? VnLegacy.Tcvn3Upper : VnLegacy.Tcvn3;
            return VnLegacy.None;
        }

        /// <summary>
        /// Chữ có ký tự chỉ có trong Unicode tiếng Việt: dải Ạ-ỹ, Ĩ ĩ Ũ ũ, và Ă Đ Ơ Ư
        /// (chữ hoa lẫn thường) trừ khi <paramref name="ignore1258"/> — các chữ này cũng có
        /// trong Windows-1258.
        /// </summary>
        public static bool HasVietUnicode(string s, bool ignore1258 = false)
        {
            foreach (char c in s)
            {
                // Any letter from U+1EA0 to U+1EF9 settles the answer at once.
                if (c >= '\u1EA0' && c <= '\u1EF9') return true;   // Việt ngoài Latin-1: ạ … ỹ
                // These letters are skipped when ignore1258 is set because they also exist in
                // Windows-1258.
                if (!ignore1258 && (c == '\u0102' || c == '\u0103' || c == '\u0110' || c == '\u0111' || c == '\u01A0' || c == '\u01A1' || c == '\u01AF' || c == '\u01B0')) return true;
                if (c == '\u0128' || c == '\u0129' || c == '\u0168' || c == '\u0169') return true;
            }
            return false;
        }

        /// <summary>
        /// Chắc chắn là Unicode: có chữ Việt Unicode ngoài Windows-1258, hoặc có chữ
        /// Latin-1 không thể là byte TCVN3.
        /// </summary>
        public static bool SurelyUnicode(string s)
        {
            // Either test alone settles the answer; LooksTcvn3 returns false at once when this is
            // true.
            return HasVietUnicode(s, true) || s.IndexOfAny(NotTcvn3.ToCharArray()) >= 0;
        }

        /// <summary>
        /// LooksTcvn3 never counts characters in UnicodeLatin1. Characters in NotTcvn3 make
        /// SurelyUnicode true. Symbols count only when SymbolInWord accepts them, and LooksVni
        /// requires at least one character from VniOnly.
        /// </summary>
        private const string UnicodeLatin1 = "àáâãèéêìíòóôõùúýÀÁÂÃÈÉÊÌÍÒÓÔÕÙÚÝ";  // cùng mã ở cả hai bộ: bỏ qua, không cộng dồn
        private const string NotTcvn3 = "àÀÁÂÃÍÙÚ";                                        // chữ Latin-1 chỉ hợp lệ trong Unicode
        private const string Symbols = "µ·×®©Ø¼½¾";                                         // ký hiệu trùng byte TCVN3: chỉ tính khi nằm trong chữ
        private const string VniOnly = "øûïëüåäæîñöØÛÏËÜÅÄÆÎÑÖ";                            // ký tự đặc trưng của VNI

        /// <summary>Chữ có dáng VNI: không có chữ Việt Unicode, có ký tự đặc trưng VNI và ít
        /// nhất hai cặp nguyên âm + dấu VNI.</summary>
        public static bool LooksVni(string s)
        {
            // Any Vietnamese Unicode letter, Windows-1258 ones included, rules VNI out, and so
            // does text containing none of the VNI-only characters.
            if (HasVietUnicode(s) || s.IndexOfAny(VniOnly.ToCharArray()) < 0) return false;
            int pairs = 0;
            for (int i = 0; i + 1 < s.Length; i++)
            {
                // Ô, Ö, ô and ö count as bases because single substitution turns them into Ơ, Ư, ơ
                // and ư.
                bool baseLetter = VniBase(s[i]) || s[i] == 'Ô' || s[i] == 'Ö' || s[i] == 'ô' || s[i] == 'ö';
                // A pair is either a base followed by a mark character, or a VNI-only single
                // substitute that follows a letter. Each position is tested on its own, so one
                // character can take part in two pairs.
                if (baseLetter && VniMarks.ContainsKey(s[i + 1])) pairs++;
                else if (VniSingle.ContainsKey(s[i]) && VniOnly.IndexOf(s[i]) >= 0 && i > 0 && char.IsLetter(s[i - 1])) pairs++;
            }
            return pairs >= 2;
        }

        /// <summary>Chữ có dáng TCVN3: ít nhất hai byte TCVN3 kề chữ (hoặc một, nếu chuỗi
        /// dài từ ba ký tự).</summary>
        public static bool LooksTcvn3(string s)
        {
            if (SurelyUnicode(s)) return false;
            int hits = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only characters from A1 to FE that are TCVN3 bytes and not listed in
                // UnicodeLatin1 are candidates.
                if (c < 0xA1 || c > 0xFE || !TcvnMap.ContainsKey((byte)c) || UnicodeLatin1.IndexOf(c) >= 0) continue; // chỉ byte TCVN3 không trùng chữ Latin-1
                char? before = i > 0 ? s[i - 1] : (char?)null, after = i + 1 < s.Length ? s[i + 1] : (char?)null;
                // A candidate needs an ASCII letter or TCVN3 byte on at least one side.
                if (!IsWordChar(before) && !IsWordChar(after)) continue; // ký tự đứng riêng, không kề chữ
                if (Symbols.IndexOf(c) >= 0 && !SymbolInWord(c, before, after)) continue; // ký hiệu không nằm trong chữ
                hits++;
            }
            // Example: a trimmed three-character string with one hit counts as TCVN3, a
            // two-character one does not, and any string with two hits does.
            return hits >= 2 || (hits == 1 && s.Trim().Length >= 3);
        }

        /// <summary>Chữ cái ASCII hoặc byte TCVN3.</summary>
        private static bool IsWordChar(char? c) => c is char ch && (ch < 128 ? char.IsLetter(ch) : (ch <= 0xFE && TcvnMap.ContainsKey((byte)ch)));

        /// <summary>Ký hiệu trong <see cref="Symbols"/> có được tính là chữ TCVN3 ở ngữ cảnh này.</summary>
        private static bool SymbolInWord(char c, char? before, char? after)
        {
            // Each symbol has its own context rule: some need a word character before, ® needs one
            // after but none before, and the default needs word characters on both sides.
            bool afterWord = after is char n && IsWordChar(n);
            bool beforeWord = before is char b && IsWordChar(b);
            switch (c)
            {
                case 'µ': case 'Ø': return beforeWord;
                // · also accepts a following word character only if it is one of the listed
                // vowels.
                case '·': return beforeWord && (!afterWord || "iouyIOUY".IndexOf(after.Value) >= 0);
                // × needs a lowercase ASCII letter or a TCVN3 byte before it; if a word character
                // follows, it must be n, m or a.
                case '×': return before is char p && (p < 128 ? char.IsLower(p) : IsWordChar(p)) && (!afterWord || "nma".IndexOf(after.Value) >= 0);
                case '®': return afterWord && !beforeWord;
                default: return beforeWord && afterWord; // kẹp giữa hai chữ
            }
        }

        /// <summary>
        /// VnLegacy.None and any other value return the input unchanged.
        /// </summary>
        public static string ToUnicode(string s, VnLegacy enc) => enc switch
        {
            VnLegacy.Tcvn3 => Tcvn3ToUnicode(s),
            VnLegacy.Tcvn3Upper => Tcvn3ToUnicode(s, true),
            VnLegacy.Vni => VniToUnicode(s),
            _ => s,
        };

        /// <summary>Bỏ dấu thanh/mũ/móc: Đ→D, ơ→o, ư→u.</summary>
        public static string StripMarks(string s)
        {
            var sb = new StringBuilder(s.Length);
            // One character comes out for each character in, which TextFind relies on to keep
            // match positions.
            foreach (char c in s) sb.Append(StripMark(c));
            return sb.ToString();
        }

        private static char StripMark(char c)
        {
            if (c < 128) return c;
            // Half of a surrogate pair cannot be normalized alone and is returned as it is.
            if (char.IsSurrogate(c)) return c;
            // đ and Đ are handled separately because they have no canonical decomposition.
            if (c == 'đ') return 'd';
            if (c == 'Đ') return 'D';
            // The first character of the decomposition is used unless it is itself a mark, e.g. ệ
            // gives e and ơ gives o; a lone combining mark is returned as it is.
            string d = c.ToString().Normalize(NormalizationForm.FormD);
            return d.Length > 0 && char.GetUnicodeCategory(d[0]) != UnicodeCategory.NonSpacingMark ? d[0] : c;
        }
    }
}
