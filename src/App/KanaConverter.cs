/*
 * Normalizes characters and assigns them to groups through two shared static Hashtables.
 * SecondaryMap folds width, script, voicing and accent variants onto one plain character, so ｶ, カ
 * and が all become か. PrimaryMap sends a plain character to the head of its group, so き goes to か.
 * LoadAllMappings rebuilds both tables for the Latin or Kana panel setting, and any other setting
 * leaves them as they are. The lookups read the tables, so the tables must be loaded first, and
 * LookupSecondary falls back to LookupPrimary for characters it does not fold.
 */
using System;
using System.Collections;

namespace App
{
    internal partial class KanaConverter
    {
        /// <summary>
        /// Keys and values are boxed chars, so a lookup must pass a char; a boxed int with the same
        /// code would not match.
        /// </summary>
        public static Hashtable PrimaryMap;
        /// <summary>
        /// Maps each accepted input character to its plain form, which is then a valid key for
        /// PrimaryMap.
        /// </summary>
        public static Hashtable SecondaryMap;

        public KanaConverter()
        {
            // The tables are not built here; they stay null until LoadAllMappings runs.
            InitializeLibrary();
            RegisterInstance(this);
        }

        public static void CreateTables()
        {
            // Passing true skips the panel check, so the old tables are always emptied and dropped
            // before the new ones replace them.
            ClearAll(true);
            SecondaryMap = new Hashtable();
            PrimaryMap = new Hashtable();
        }

        public static void ResetTables(bool force)
        {
            // Without force, the reset happens only for Latin or Kana panels, the only settings
            // LoadAllMappings rebuilds for, so other settings keep the current tables.
            if (!force)
            {
                ContactSettings.PanelKind kind = ContactSettings.PanelKindSetting;
                if (kind != ContactSettings.PanelKind.Latin && kind != ContactSettings.PanelKind.Kana)
                {
                    return;
                }
            }
            if (SecondaryMap != null)
            {
                // The table is emptied before the field is nulled, so any holder of the old
                // reference sees no stale entries.
                ClearTable(SecondaryMap);
                SecondaryMap = null;
            }
            if (PrimaryMap != null)
            {
                ClearTable(PrimaryMap);
                PrimaryMap = null;
            }
        }

        public static void LoadAllMappings()
        {
            // Settings other than Latin and Kana fall through with no change to either table.
            switch (ContactSettings.PanelKindSetting)
            {
                case ContactSettings.PanelKind.Latin:
                    SetupTables();
                    RunLatinMappings();
                    break;
                case ContactSettings.PanelKind.Kana:
                    SetupTables();
                    RunKanaMappings();
                    break;
            }
        }

        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so each character may appear only once per
        /// table, and this builder needs freshly created tables.
        /// </summary>
        private static void AddKanaMappings()
        {
            char wideDigit = '０';
            // '0' to '9' and '０' to '９' advance together, so both widths fold to '1', which is
            // also its own group head.
            for (char digit = '0'; digit <= '9'; digit++, wideDigit++)
            {
                SecondaryMap.Add(digit, '1');
                SecondaryMap.Add(wideDigit, '1');
            }
            PrimaryMap.Add('1', '1');

            char wideLetter = 'Ａ';
            // In kana mode every letter keeps its own plain form, but all letters share the group
            // head 'A'.
            for (char letter = 'A'; letter <= 'Z'; letter++, wideLetter++)
            {
                SecondaryMap.Add(letter, letter);
                SecondaryMap.Add(wideLetter, letter);
                PrimaryMap.Add(letter, 'A');
            }

            // Small and full vowels alternate in code order. With variants 2, ぁ and あ fold to あ, あ
            // is recorded under head あ, and plain steps by 2 to い.
            AddVoicedRow('ぁ', 'お', 'ァ', 'あ', 'あ', 2);
            // ｱ to ｵ are consecutive, but あ, い, う, え, お are two apart, so step 2 walks them; the
            // small ｧ to ｫ fold the same way.
            AddHalfWidthRow('ｱ', 'ｵ', 'あ', 2);
            AddHalfWidthRow('ｧ', 'ｫ', 'あ', 2);

            AddVoicedRow('か', 'ご', 'カ', 'か', 'か', 2);
            AddHalfWidthRow('ｶ', 'ｺ', 'か', 2);

            AddVoicedRow('さ', 'ぞ', 'サ', 'さ', 'さ', 2);
            AddHalfWidthRow('ｻ', 'ｿ', 'さ', 2);

            // The small っ and ッ sit between ぢ and つ in code order and would throw off the
            // pairing, so this row stops at ぢ. っ and ッ are mapped on their own, and つ restarts
            // under head た.
            AddVoicedRow('た', 'ぢ', 'タ', 'た', 'た', 2);
            SecondaryMap.Add('っ', 'つ');
            SecondaryMap.Add('ッ', 'つ');
            // つ to ど fold to つ, て and と but record た as head, so they join the た group.
            AddVoicedRow('つ', 'ど', 'ツ', 'つ', 'た', 2);
            // The half-width range is split around ｯ, as the full-width range is split around っ.
            AddHalfWidthRow('ﾀ', 'ﾁ', 'た', 2);
            SecondaryMap.Add('ｯ', 'つ');
            AddHalfWidthRow('ﾂ', 'ﾄ', 'つ', 2);

            // This row has no small or voiced forms, so katakana maps one to one onto hiragana: ナ
            // goes to な, ニ to に, all under head な.
            AddPlainRow('ナ', 'ノ', 'な', 'な');
            AddHalfWidthRow('ﾅ', 'ﾉ', 'な', 1);

            // Each sound here has three forms: は, ば and ぱ fold to は, and plain then jumps by 3 to
            // ひ.
            AddVoicedRow('は', 'ぽ', 'ハ', 'は', 'は', 3);
            AddHalfWidthRow('ﾊ', 'ﾎ', 'は', 3);

            AddPlainRow('マ', 'モ', 'ま', 'ま');
            AddHalfWidthRow('ﾏ', 'ﾓ', 'ま', 1);

            AddVoicedRow('ゃ', 'よ', 'ャ', 'や', 'や', 2);
            AddHalfWidthRow('ﾔ', 'ﾖ', 'や', 2);

            AddPlainRow('ラ', 'ロ', 'ら', 'ら');
            AddHalfWidthRow('ﾗ', 'ﾛ', 'ら', 1);

            // The last group is irregular, so it is added by hand; を, ん and ー fold to themselves
            // but all sit under head わ.
            SecondaryMap.Add('わ', 'わ');
            SecondaryMap.Add('ゎ', 'わ');
            SecondaryMap.Add('ワ', 'わ');
            SecondaryMap.Add('ヮ', 'わ');
            SecondaryMap.Add('ﾜ', 'わ');
            PrimaryMap.Add('わ', 'わ');

            SecondaryMap.Add('を', 'を');
            SecondaryMap.Add('ヲ', 'を');
            SecondaryMap.Add('ｦ', 'を');
            PrimaryMap.Add('を', 'わ');

            SecondaryMap.Add('ん', 'ん');
            SecondaryMap.Add('ン', 'ん');
            SecondaryMap.Add('ﾝ', 'ん');
            PrimaryMap.Add('ん', 'わ');

            SecondaryMap.Add('ー', 'ー');
            SecondaryMap.Add('ｰ', 'ー');
            PrimaryMap.Add('ー', 'わ');
        }

        /// <summary>
        /// Walks hiragana and the parallel katakana in step, folding each run of variants
        /// characters onto plain. At the end of each run it records plain under head and advances
        /// plain by variants. If the range length is not a multiple of variants, the trailing
        /// characters get no PrimaryMap entry.
        /// </summary>
        private static void AddVoicedRow(char first, char last, char katakana, char plain, char head, int variants)
        {
            int position = 1;
            for (char hiragana = first; hiragana <= last; hiragana++, katakana++, position++)
            {
                SecondaryMap.Add(hiragana, plain);
                SecondaryMap.Add(katakana, plain);
                if (position % variants == 0)
                {
                    PrimaryMap.Add(plain, head);
                    plain = (char)(plain + variants);
                }
            }
        }

        /// <summary>
        /// Half-width kana are consecutive while their plain forms may be spaced, so step sets the
        /// gap between successive plain characters.
        /// </summary>
        private static void AddHalfWidthRow(char first, char last, char plain, int step)
        {
            for (char halfWidth = first; halfWidth <= last; halfWidth++)
            {
                SecondaryMap.Add(halfWidth, plain);
                plain = (char)(plain + step);
            }
        }

        private static void AddPlainRow(char firstKatakana, char lastKatakana, char plain, char head)
        {
            // Unlike AddVoicedRow, the plain hiragana here map to themselves in SecondaryMap.
            for (char katakana = firstKatakana; katakana <= lastKatakana; katakana++, plain++)
            {
                SecondaryMap.Add(katakana, plain);
                SecondaryMap.Add(plain, plain);
                PrimaryMap.Add(plain, head);
            }
        }

        /// <summary>
        /// In Latin mode each letter is its own group head, unlike kana mode where all letters
        /// share 'A'.
        /// </summary>
        private static void AddLatinMappings()
        {
            char wideLetter = 'Ａ';
            for (char letter = 'A'; letter <= 'Z'; letter++, wideLetter++)
            {
                SecondaryMap.Add(letter, letter);
                SecondaryMap.Add(wideLetter, letter);
                PrimaryMap.Add(letter, letter);
            }
            // '¡' gets a group entry only; no SecondaryMap entry folds to it.
            PrimaryMap.Add('¡', '1');

            // Only uppercase forms are listed because LookupSecondary upper-cases first, so é
            // becomes É and folds to E.
            SecondaryMap.Add('À', 'A');
            SecondaryMap.Add('Á', 'A');
            SecondaryMap.Add('Â', 'A');
            SecondaryMap.Add('Ã', 'A');
            SecondaryMap.Add('Ä', 'A');
            SecondaryMap.Add('Å', 'A');
            SecondaryMap.Add('Æ', 'A');
            SecondaryMap.Add('Ç', 'C');
            SecondaryMap.Add('Ð', 'D');
            SecondaryMap.Add('È', 'E');
            SecondaryMap.Add('É', 'E');
            SecondaryMap.Add('Ê', 'E');
            SecondaryMap.Add('Ë', 'E');
            SecondaryMap.Add('Ì', 'I');
            SecondaryMap.Add('Í', 'I');
            SecondaryMap.Add('Î', 'I');
            SecondaryMap.Add('Ï', 'I');
            SecondaryMap.Add('Ñ', 'N');
            SecondaryMap.Add('Ò', 'O');
            SecondaryMap.Add('Ó', 'O');
            SecondaryMap.Add('Ô', 'O');
            SecondaryMap.Add('Õ', 'O');
            SecondaryMap.Add('Ö', 'O');
            SecondaryMap.Add('Ø', 'O');
            SecondaryMap.Add('Œ', 'O');
            // char.ToUpper leaves ß unchanged, since it has no single-character uppercase, so it
            // still reaches this entry.
            SecondaryMap.Add('ß', 'S');
            SecondaryMap.Add('Þ', 'T');
            SecondaryMap.Add('Ù', 'U');
            SecondaryMap.Add('Ú', 'U');
            SecondaryMap.Add('Û', 'U');
            SecondaryMap.Add('Ü', 'U');
            SecondaryMap.Add('Ý', 'Y');
        }

        public static char LookupPrimary(char f)
        {
            f = ToUpperChar(f);
            // The separator is checked before the table, so it passes through even though it has
            // no entry.
            if (f == SettingsLoader.SeparatorChar)
            {
                return SettingsLoader.SeparatorChar;
            }
            if (!ContainsKey(PrimaryMap, f))
            {
                // Any other character without a group, such as a digit in Latin mode, collapses to
                // AltSeparatorChar.
                return SettingsLoader.AltSeparatorChar;
            }
            return (char)GetEntry(PrimaryMap, f);
        }

        public static char LookupSecondary(char f)
        {
            f = ToUpperChar(f);
            // An unmapped character gets its group result instead of a plain form. For example, ＃
            // has no entry in either table, so unless it is the separator it comes back as
            // AltSeparatorChar.
            if (!ContainsKey(SecondaryMap, f))
            {
                return ConvertChar(f);
            }
            return (char)GetEntry(SecondaryMap, f);
        }

        internal static void RegisterInstance(KanaConverter instance)
        {
        }

        internal static void ClearAll(bool force)
        {
            ResetTables(force);
        }

        internal static void ClearTable(object table)
        {
            ((Hashtable)table).Clear();
        }

        internal static void SetupTables()
        {
            CreateTables();
        }

        internal static void RunKanaMappings()
        {
            AddKanaMappings();
        }

        internal static void RunLatinMappings()
        {
            AddLatinMappings();
        }

        internal static void AddEntry(object table, object key, object value)
        {
            ((Hashtable)table).Add(key, value);
        }

        internal static char ToUpperChar(char f)
        {
            return char.ToUpper(f);
        }

        internal static bool ContainsKey(object table, object key)
        {
            return ((Hashtable)table).Contains(key);
        }

        internal static object GetEntry(object table, object key)
        {
            // Returns null for a missing key, so callers check ContainsKey first, because unboxing
            // null to char would throw.
            return ((Hashtable)table)[key];
        }

        internal static char ConvertChar(char f)
        {
            return LookupPrimary(f);
        }

        internal static void InitializeLibrary()
        {
            Platform.Bootstrapper.Initialize();
        }
    }
}
