// Stand-in for Microsoft.International.Converters.PinYinConverter.ChineseChar of ChnCharInfo.dll
// (Microsoft Visual Studio International Pack 1.0), which no registry here serves. Only the members the
// client calls: ChineseChar(char), PinyinCount, Pinyins. The reading comes from ICU4N's Han-Latin
// transliteration (one reading per character) and is written the way the original writes it:
// upper case, ü as V, tone number 1-4 or 5 for the neutral tone, e.g. 可 → "KE3", 绿 → "LV4".
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using ICU4N.Text;

namespace Microsoft.International.Converters.PinYinConverter
{
    public class ChineseChar
    {
        private static readonly object _lock = new object();
        private static Transliterator _hanLatin;

        private readonly string[] _pinyins;

        public ChineseChar(char ch)
        {
            string reading = ReadingOf(ch);
            if (reading == null)
                throw new NotSupportedException("不是汉字：" + ch);
            _pinyins = new[] { reading };
        }

        public short PinyinCount => (short)_pinyins.Length;

        public ReadOnlyCollection<string> Pinyins => new ReadOnlyCollection<string>(_pinyins);

        /// <summary>Han-Latin 给出的带调拼音（如 "kě"）转成 "KE3"；不是汉字时为 null。</summary>
        private static string ReadingOf(char ch)
        {
            string latin;
            lock (_lock)
            {
                if (_hanLatin == null) _hanLatin = Transliterator.GetInstance("Han-Latin");
                latin = _hanLatin.Transliterate(ch.ToString());
            }
            if (string.IsNullOrEmpty(latin) || latin == ch.ToString()) return null;

            int tone = 5;
            var sb = new StringBuilder();
            foreach (char c in latin.Normalize(NormalizationForm.FormD))
            {
                switch (c)
                {
                    case '\u0304': tone = 1; break;   // ā
                    case '\u0301': tone = 2; break;   // á
                    case '\u030C': tone = 3; break;   // ǎ
                    case '\u0300': tone = 4; break;   // à
                    case '\u0308': sb.Append('V'); break;   // ü → V (the u before it is dropped below)
                    default:
                        if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) break;
                        if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') sb.Append(char.ToUpperInvariant(c));
                        break;
                }
            }
            // "ü" decomposes to u + U+0308: the V was appended after the U, replace "UV" by "V".
            string s = sb.ToString().Replace("UV", "V");
            if (s.Length == 0) return null;
            return s + tone.ToString(CultureInfo.InvariantCulture);
        }
    }
}
