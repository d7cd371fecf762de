/*
 * Turns text into lowercase Latin identifiers and strips characters not allowed in file paths.
 * Translit decomposes the text, drops combining marks except those that rebuild й and ё,
 * lowercases it, maps each character through a dictionary built once by the static constructor,
 * keeps other letters and digits, and writes an underscore for everything else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IxleZo.Tools
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Keys are lowercase only, which works because lookup happens after lowercasing; the hard
        /// and soft signs map to empty strings and so vanish from the output.
        /// </summary>
        private static System.Collections.Generic.Dictionary<char, string> _letterDictionary;

        static StringExtensions()
        {
            InitalizeDictionary();
        }

        public static string Translit(this string source)
        {
            // Because FormD splits й and ё into a base letter plus a mark, the mark is folded back
            // into the letter so that their own dictionary entries are hit.
            string normalizedString = source.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < normalizedString.Length; i++)
            {
                char c = normalizedString[i];
                // Other marks are dropped, so accented Latin letters lose their accent: "café"
                // decomposes to e plus U+0301 and comes out as "cafe".
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
                else if (i > 0 && c == '\u0306' && (normalizedString[i - 1] == 'и' || normalizedString[i - 1] == 'И'))
                {
                    stringBuilder[stringBuilder.Length - 1] = 'й';
                }
                else if (i > 0 && c == '\u0308' && (normalizedString[i - 1] == 'е' || normalizedString[i - 1] == 'Е'))
                {
                    stringBuilder[stringBuilder.Length - 1] = 'ё';
                }
            }
            source = stringBuilder.ToString().ToLower();
            source = source.ToLower();
            string result = "";
            // For example "Щука 2!" lowercases to "щука 2!" and becomes "w", "u", "k", "a", then
            // "_" for the space, "2" kept, "_" for the exclamation mark: "wuka_2_".
            foreach (char c2 in source)
            {
                if (_letterDictionary.TryGetValue(c2, out var value))
                {
                    result += value;
                }
                else if (char.IsLetterOrDigit(c2))
                {
                    // Letters outside the dictionary, such as Latin or other scripts, pass through
                    // as they are after lowercasing.
                    result += c2;
                }
                else
                {
                    result += "_";
                }
            }
            return result;
        }

        /// <summary>
        /// Each character that is invalid in either a file name or a path becomes an underscore.
        /// Directory separators count as invalid file-name characters, so a whole path collapses
        /// into one name, and the set of characters depends on the operating system.
        /// </summary>
        public static string ConvertValidFilePath(this string text)
        {
            string invalidChars =
                            new string(Path.GetInvalidFileNameChars()) +
                            new string(Path.GetInvalidPathChars());

            // The pattern is rebuilt on every call as a character class of the escaped invalid
            // characters.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(invalidChars) + "]");
            text = containsABadCharacter.Replace(text, "_");
            return text;
        }

        private static void InitalizeDictionary()
        {
            _letterDictionary = new Dictionary<char, string>
    {
        { 'й', "j" },
        { 'ц', "c" },
        { 'у', "u" },
        { 'к', "k" },
        { 'е', "e" },
        { 'н', "n" },
        { 'г', "g" },
        { 'ш', "sh" },
        { 'щ', "w" },
        { 'з', "z" },
        { 'х', "h" },
        { 'ъ', "" },
        { 'ф', "f" },
        { 'ы', "y" },
        { 'в', "v" },
        { 'а', "a" },
        { 'п', "p" },
        { 'р', "r" },
        { 'о', "o" },
        { 'л', "l" },
        { 'д', "d" },
        { 'ж', "zh" },
        { 'э', "je" },
        { 'я', "ja" },
        { 'ч', "ch" },
        { 'с', "s" },
        { 'м', "m" },
        { 'и', "i" },
        { 'т', "t" },
        { 'ь', "" },
        { 'б', "b" },
        { 'ю', "ju" },
        { 'ё', "jo" },
        { 'ß', "ss" }
    };
        }
    }
}
