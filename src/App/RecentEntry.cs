/*
 * Keeps recently used entries in memory and saves them to binary files in the app directory: one
 * list of app history entries and a larger cache list keyed by location. LoadEntries reads both
 * files. If the newer file is absent, it migrates the old single file instead: it moves cacheable
 * kinds into the cache list, writes both new files and deletes the old one. AddAppEntry and
 * AddCacheEntry go through InsertEntry, which drops matching entries, puts the new one first and
 * trims the list, and then they save at once. LoadEntries and AddCacheEntry end with
 * PruneStaleEntries, which cleans Indexer.Archive and rebuilds Indexer.Index from it.
 */
global using EntryKind = App.RecentEntry.EntryKind;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace App
{
    partial class RecentEntry
    {
        private const string RecentFile = "recent.dat";
        private const string RecentAppsFile = "recent_apps.dat";
        private const string RecentCacheFile = "recent_cache.dat";
        /// <summary>
        /// Equals UInt16.MaxValue, the largest count the two-byte header at the start of each file
        /// can hold; a larger count makes Convert.ToUInt16 in WriteEntries throw.
        /// </summary>
        private const int MaxCacheEntries = 65535;

        // Stored as one byte. As a row owner, 0 and 1 are not picked, and 1 marks header rows.
        public enum EntryKind : byte
        {
            None = 0,
            /// <summary>
            /// Names that share a value are the same enum value, so a switch or == on Call also
            /// matches Item and Op3.
            /// </summary>
            Header = 1, Standard = 1, Recent = 1,
            Call = 2, Item = 2, Op3 = 2,
            /// <summary>
            /// Implicit values continue from the last explicit one, so Sms is 3 and each later name
            /// adds one, ending with other at 18.
            /// </summary>
            Sms, Mms, Email, Contact, Message, Browser, Picture, Program, Folder, Document, Setting, Startup,
            Outgoing, Resolved, Unresolved,
            other
        }

        // Stored as text of a byte. Other values index SettingsLoader.Items.
        public enum Category : byte { Custom = 254, Unknown = 255 }

        public EntryKind Kind;
        public bool IsBroken;
        public DateTime LastUsed;
        public DateTime Added;
        public UInt32 Token;
        public string Target;
        public String Location;
        public String Arguments;
        public String DisplayName;
        public String Note;
        public String Label;
        public Int32 Position;
        public Int32 UseCount;
        public UInt32 Revision;
        public Category Origin;

        /// <summary>
        /// Bit 0 is the pinned flag. WriteEntries stores neither flags nor Position, Added, Token
        /// or Revision, so these fields hold their constructor defaults after a load.
        /// </summary>
        UInt32 flags;

        public bool IsPinned()
        {
            return ((flags & 1) == 1);
        }

        public void SetPinned(bool value)
        {
            if (value) flags |= 1; else flags &= ~1U;
        }

        /// <summary>
        /// Strings start empty because WriteEntries passes each one to BinaryWriter.Write(string),
        /// which throws on null.
        /// </summary>
        public RecentEntry()
        {
            Target = "";
            Location = "";
            Arguments = "";
            DisplayName = "";
            Note = "";
            Label = "";
            Position = -1;
            UseCount = 0;
            Kind = EntryKind.Call;
            flags = 0;
            Revision = 0;
            IsBroken = false;
            Origin = Category.Custom;
        }

        /// <summary>
        /// These kinds are deduplicated by location alone and are moved to the cache list during
        /// migration; Item and Op3 share Call's value, so they also return true.
        /// </summary>
        public static bool IsCacheable(EntryKind kind)
        {
            switch (kind)
            {
                case EntryKind.Call:
                case EntryKind.Sms:
                case EntryKind.Mms:
                case EntryKind.Email:
                    return true;
                default:
                    return false;
            }
        }

        public static String NormalizePath(object text)
        {
            return ((text != null)
                    && (((String)text).IndexOf("0.0.0.0") < 0))
                    ? ((String)text).Replace(" ", "").Replace("(0.0.0.0)", "")
                        .Replace("--", "").Replace("- ", "")
                    : (String)text;
        }

        /// <summary>
        /// Splits the old combined form read from recent_apps.dat, where a one-character label and
        /// ", " come before the value, e.g. "M, 5551234" gives label "M" and returns "5551234".
        /// Other kinds and other shapes return the text whole with an empty label.
        /// </summary>
        private static string SplitLabel(EntryKind kind, object text,
            out string label)
        {
            label = "";
            if (text == null)
                return Strings.StringTable.byz(17106);
            if (IsCacheable(kind) || kind == EntryKind.Contact)
            {
                if (((string)text).Length >= 3 && ((string)text)[1] == ',' && ((string)text)[2] == ' ')
                {
                    label = ((string)text)[0].ToString();
                    return ((string)text).Substring(3);
                }
            }
            return (string)text;
        }

        public static void LoadEntries(List<RecentEntry> AppsEntry, List<RecentEntry> CacheEntry)
        {
            AppsEntry.Clear();
            CacheEntry.Clear();

            // The presence of recent.dat means migration already ran; if the cache file is
            // missing, ReadEntries returns early and the cache list stays empty.
            if (System.IO.File.Exists(ContactSettings.AppDirectory + RecentFile))
            {
                ReadEntries(RecentFile, AppsEntry,
                   ContactSettings.ImageOpacity, true, false);

                ReadEntries(RecentCacheFile, CacheEntry,
                    MaxCacheEntries, true, true);
            }
            else
            {
                ReadEntries(RecentAppsFile, AppsEntry,
                    ContactSettings.ImageOpacity, false, false);

                // Each cacheable entry moves into the cache list as a new entry whose Kind stays
                // Call and Origin stays Custom from the constructor.
                for (int i = 0; i < AppsEntry.Count; i++)
                {
                    RecentEntry e = AppsEntry[i];
                    if (IsCacheable(e.Kind))
                    {
                        RecentEntry cached = new RecentEntry();
                        cached.UseCount = e.UseCount;
                        cached.Position = e.Position;
                        cached.Location = NormalizePath(e.Location);
                        cached.Label = e.Label;
                        // Location holds the normalized form used as the lookup key, while the raw
                        // location is kept for display.
                        cached.DisplayName = e.Location;
                        CacheEntry.Add(cached);
                        AppsEntry.RemoveAt(i);
                        // Steps back after RemoveAt so the element that slid into slot i is not
                        // skipped.
                        i--;
                    }
                }

                // Writing recent.dat makes the next LoadEntries take the first branch. The apps
                // file is written without categories, but the cache file keeps them.
                WriteEntries(RecentFile, AppsEntry,
                    ContactSettings.ImageOpacity, false);

                WriteEntries(RecentCacheFile, CacheEntry,
                    MaxCacheEntries, true);

                Indexer.TryDeleteFile(ContactSettings.AppDirectory + RecentAppsFile);
            }

            // Works on Indexer.Archive, not on the CacheEntry argument.
            PruneStaleEntries();
        }

        /// <summary>
        /// Reads a two-byte count and then up to count records: kind byte, LastUsed ticks, target,
        /// label and location (one combined string in the old format), arguments, display name,
        /// note and use count. New-format records also carry a category string and a trailing
        /// string. Any exception, such as a truncated file, shows the read-error message, and
        /// records already added stay in the list.
        /// </summary>
        private static void ReadEntries(String filename, List<RecentEntry> entry, int count, bool newFormat, bool withCategory)
        {
            string path;

            path = ContactSettings.AppDirectory + filename;
            if (!System.IO.File.Exists(path))
                return;
            try
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.Open(path, System.IO.FileMode.Open)))
                {
                    int items = reader.ReadUInt16();
                    // Records past the limit are left unread, e.g. a header of 300 with a limit of
                    // 200 loads only the first 200.
                    if (items > count)
                        items = count;
                    for (int i = 0; i < items; i++)
                    {
                        RecentEntry item = new RecentEntry();
                        item.Kind = (EntryKind)reader.ReadByte();
                        item.LastUsed = new DateTime(reader.ReadInt64());
                        item.Target = reader.ReadString();
                        if (newFormat)
                        {
                            item.Label = reader.ReadString();
                            item.Location = reader.ReadString();
                        }
                        else
                        {
                            item.Location = SplitLabel(item.Kind, reader.ReadString(), out item.Label);
                        }
                        item.Arguments = reader.ReadString();
                        item.DisplayName = reader.ReadString();
                        item.Note = reader.ReadString();
                        item.UseCount = reader.ReadInt32();
                        if (newFormat)
                        {
                            // Both extra strings are read in every new-format record whatever
                            // withCategory is, so the stream stays aligned on the next record.
                            string t = reader.ReadString();
                            if (withCategory)
                            {
                                // A broken entry is skipped by WriteEntries and removed from
                                // Indexer.Archive by PruneStaleEntries.
                                if (t == null || t.Length <= 0)
                                {
                                    item.Origin = Category.Custom;
                                    item.IsBroken = true;
                                }
                                else
                                {
                                    try
                                    {
                                        // byte.Parse throws on non-numbers and on values above 255
                                        // such as "300"; the entry is then marked broken and keeps
                                        // Origin Custom.
                                        item.Origin = (Category)byte.Parse(t);
                                    }
                                    catch
                                    {
                                        item.IsBroken = true;
                                    }
                                }
                            }
                            t = reader.ReadString();
                        }
                        entry.Add(item);
                    }
                    reader.Close();
                }
            }
            catch
            {
                MessageBox.Show(SettingsLoader.ReadErrorText, SettingsLoader.we);
            }
        }

        /// <summary>
        /// Removes broken entries and entries with UseCount 0, fills empty display names from
        /// Location, and maps each location to its list index; the first entry for a location wins.
        /// Stored indexes stay valid because a removal only shifts later items, and those are
        /// indexed after the shift.
        /// </summary>
        public static void PruneStaleEntries()
        {
            RecentEntry item;
            int index;
            Indexer.Index.Clear();
            for (index = 0; index < Indexer.Archive.Count; index++)
            {
                item = Indexer.Archive[index];
                if (item.IsBroken || item.UseCount == 0)
                {
                    Indexer.Archive.RemoveAt(index);
                    index--;
                    continue;
                }
                if (item.DisplayName.Length <= 0)
                    item.DisplayName = item.Location;
                if (!Indexer.Index.Contains(item.Location))
                    Indexer.Index.Add(item.Location, index);
            }
        }

        /// <summary>
        /// Inserts into Indexer.HistoryEntries with category Custom, limited to
        /// ContactSettings.ImageOpacity entries, and rewrites recent.dat.
        /// </summary>
        public static void AddAppEntry(EntryKind kind, int useCount, int position, object note, object target,
            object labelText, object location, object arguments, object displayName)
        {
            InsertEntry<RecentEntry>(Indexer.HistoryEntries, ContactSettings.ImageOpacity, kind, useCount, position, note, target, labelText, location, arguments, displayName, Category.Custom);
            WriteEntries(RecentFile, Indexer.HistoryEntries, ContactSettings.ImageOpacity, false);
        }

        /// <summary>
        /// Cache entries are always stored as Call, so InsertEntry matches them by normalized
        /// location. The file is written before pruning, so an entry added with useCount 0 is saved
        /// but then dropped from Indexer.Archive.
        /// </summary>
        public static void AddCacheEntry(int useCount, int position, object note, object target,
            object labelText, object location, object arguments, object displayName, Category category)
        {
            InsertEntry<RecentEntry>(Indexer.Archive, MaxCacheEntries, EntryKind.Call, useCount, position, note, target, labelText, location, arguments, displayName, category);
            WriteEntries(RecentCacheFile, Indexer.Archive, MaxCacheEntries, true);
            PruneStaleEntries();
        }

        /// <summary>
        /// Keeps the list newest first: removes matching entries, inserts the new one at index 0
        /// and trims to count. The object parameters are cast to string, so each must be a string,
        /// and target, location and labelText must not be null.
        /// </summary>
        static void InsertEntry<T>(List<T> entry, int count, EntryKind kind, int useCount, int position, object note, object target,
            object labelText, object location, object arguments, object displayName, Category category) where T : RecentEntry, new()
        {
            if (count == 0)
                return;

            // Targets longer than ContactSettings.RetryCount are cut, e.g. a limit of 10 turns a
            // 15-character target into its first 10 characters plus
            // SettingsLoader.TruncationSuffix.
            if (((string)target).Length > ContactSettings.RetryCount)
                target = ((string)target).Remove(ContactSettings.RetryCount, ((string)target).Length - ContactSettings.RetryCount) + SettingsLoader.TruncationSuffix;
            location = ((string)location).Replace(" &#40;0&#46;0&#46;0&#46;0&#41;", "");

            bool cacheable = false;
            if (IsCacheable(kind))
            {
                cacheable = true;
                location = NormalizePath(location);
            }

            T current;
            for (int i = 0; i < entry.Count; i++)
            {
                current = entry[i];
                // A matching entry is removed so that re-adding moves it to the front instead of
                // duplicating it. Cacheable kinds match on location; other kinds match when kind,
                // arguments and display name are all equal.
                if (cacheable)
                {
                    if (current.Location == (string)location)
                    {
                        entry.RemoveAt(i);
                        i--;
                    }
                }
                else
                {
                    if (current.Kind == kind && current.Arguments == (string)arguments && current.DisplayName == (string)displayName)
                    {
                        entry.RemoveAt(i);
                        i--;
                    }
                }
            }
            T added = new T();
            added.Kind = kind;
            added.LastUsed = DateTime.Now;
            added.Target = (string)target;
            if (category == Category.Custom)
            {
                // Custom keeps at most the first character, e.g. "Mobile" becomes "M"; other
                // categories take their label from SettingsLoader.Items by the category byte.
                if (((string)labelText).Length > 1)
                    added.Label = ((string)labelText)[0].ToString();
                else
                    added.Label = (string)labelText;
            }
            else
            {
                added.Label = SettingsLoader.Items[(byte)category];
            }
            added.Location = (string)location;
            added.Arguments = (string)arguments;
            added.DisplayName = (string)displayName;
            added.Note = (string)note;
            added.UseCount = useCount;
            added.Position = position;
            added.Origin = category;
            entry.Insert(0, added);
            // Drops the oldest entries from the end, e.g. with count 20 and 21 entries, the last
            // one goes.
            if (entry.Count > count)
            {
                entry.RemoveRange(count, entry.Count - count);
            }
        }

        public static void SaveApps()
        {
            WriteEntries(RecentFile, Indexer.HistoryEntries, ContactSettings.ImageOpacity, false);
        }

        public static void SaveCache()
        {
            WriteEntries(RecentCacheFile, Indexer.Archive, MaxCacheEntries, true);
        }

        /// <summary>
        /// Writes the new-format layout that ReadEntries expects to a "~" temporary file, then
        /// copies it over the real file and deletes it, so the real file changes only after the
        /// whole write succeeds. Any exception shows the write-error message.
        /// </summary>
        private static void WriteEntries(Object fileName, List<RecentEntry> entry, int count, bool withCategory)
        {
            RecentEntry item;
            int items = entry.Count;
            String tempPath;
            tempPath = ContactSettings.AppDirectory + "~" + (String)fileName;
            try
            {
                // Trims the caller's list in place, so entries past count are also gone from
                // memory.
                if (items > count)
                {
                    entry.RemoveRange(count, items - count);
                    items = count;
                }
                using (System.IO.BinaryWriter writer =
                    new System.IO.BinaryWriter(
                        (System.IO.Stream)System.IO.File.Open(tempPath,
                            System.IO.FileMode.Create)
                        ))
                {
                    // The header holds the count of entries written; broken entries are skipped.
                    writer.Write(Convert.ToUInt16(entry.FindAll(e => !e.IsBroken).Count));
                    for (int i = 0; i < items; i++)
                    {
                        item = entry[i];
                        if (item.IsBroken)
                            continue;

                        writer.Write((Byte)item.Kind);
                        writer.Write(item.LastUsed.Ticks);
                        writer.Write(item.Target);
                        writer.Write(item.Label);
                        writer.Write(item.Location);
                        writer.Write(item.Arguments);
                        writer.Write(item.DisplayName);
                        writer.Write(item.Note);
                        writer.Write(item.UseCount);
                        if (withCategory)
                        {
                            byte categoryValue = (byte)item.Origin;
                            // Written as decimal text, e.g. Custom becomes "254"; the empty string
                            // in the else branch fills the same slot.
                            writer.Write(categoryValue.ToString());
                        }
                        else
                        {
                            writer.Write("");
                        }
                        // Fills the trailing slot that ReadEntries reads and discards.
                        writer.Write("");
                    }
                    writer.Close();
                }
                System.IO.File.Copy(tempPath, ContactSettings.AppDirectory + (String)fileName, true);
                Indexer.TryDeleteFile(tempPath);
            }
            catch
            {
                MessageBox.Show(SettingsLoader.WriteErrorText, SettingsLoader.we);
            }
        }
    }
}
