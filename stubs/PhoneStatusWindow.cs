// Stand-in for Pocket Outlook's contact store and the phone's call log, which are device data: the
// files contacts.txt and calls.txt beside the exe (samples in stubs/data/) take their place, and a
// change of contacts.txt while the program runs is reported as created/changed/deleted
// notifications. A contact's e-mail addresses are its Email1Address..Email3Address fields there,
// its home, business and other postal address Address1..Address3 with Street, City, State,
// PostalCode and Country (Address1City=...), and its note Notes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace App
{
    internal class PhoneStatusWindow
    {
        public enum NotificationEvent { ItemCreatedLocal, ItemChangedLocal, ItemDeletedLocal, ItemCreatedRemote, ItemChangedRemote, ItemDeletedRemote }

        public enum NotificationFlags { None, Synchronized }

        // The name fields of one contact (field 10 is never read).
        public struct ContactGeneralInfo
        {
            public string GeneralField1, GeneralField2, GeneralField3, GeneralField4, GeneralField5, GeneralField6, GeneralField7, GeneralField8;
            public string GeneralField9, GeneralField11, GeneralField12, GeneralField13, GeneralField14, GeneralField15, GeneralField16;
        }

        // The e-mail fields of one contact ("" when unset).
        public struct EmailInfo
        {
            public string Email1Address, Email2Address, Email3Address;
        }

        // One postal address of a contact (null when unset).
        public struct AddressInfo
        {
            public string Street, City, State, PostalCode, Country;
        }

        // One line of contacts.txt: "id|GeneralField<n>=text|Number<k>=number|Email<n>Address=
        // address|...", k being the number field (an index into SettingsLoader.Items).
        public class Contact
        {
            public int Id;
            public ContactGeneralInfo Info;
            public EmailInfo Email = new EmailInfo { Email1Address = "", Email2Address = "", Email3Address = "" };
            public SortedDictionary<int, string> Numbers = new SortedDictionary<int, string>();
            public AddressInfo[] Addresses = new AddressInfo[3];
            public string Notes = "";
            public string Line;
        }

        public static string ContactsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "contacts.txt");
        public static string CallsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calls.txt");
        public static IntPtr OutlookAppHandle = new IntPtr(1), OutlookRootHandle = new IntPtr(2), contactTypeHandle = new IntPtr(3);
        // The appointment category that marks a holiday (as in the sample appointments.txt).
        public static string ActiveProfileName = "Holiday";
        public static List<Contact> Contacts = ReadContacts();

        private readonly Action<NotificationEvent, NotificationFlags, int, int, int> notify;
        private readonly FileSystemWatcher watcher;
        public bool Busy;

        /// <summary>
        /// Watches contacts.txt and passes each created, changed or deleted contact id to notify,
        /// in the shape of MainForm2.HandleCommand.
        /// </summary>
        public PhoneStatusWindow(Action<NotificationEvent, NotificationFlags, int, int, int> notify)
        {
            this.notify = notify;
            watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(ContactsFile)), Path.GetFileName(ContactsFile));
            watcher.Changed += delegate { Reload(); };
            watcher.Created += delegate { Reload(); };
            watcher.Deleted += delegate { Reload(); };
            watcher.Renamed += delegate { Reload(); };
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads contacts.txt again and notifies every contact that appeared, changed or went.
        /// </summary>
        public void Reload()
        {
            lock (watcher)
            {
                List<Contact> old = Contacts;
                Contacts = ReadContacts();
                foreach (Contact contact in Contacts)
                {
                    Contact before = old.Find(c => c.Id == contact.Id);
                    if (before == null)
                        notify(NotificationEvent.ItemCreatedLocal, NotificationFlags.Synchronized, contact.Id, 0, 0);
                    else if (before.Line != contact.Line)
                        notify(NotificationEvent.ItemChangedLocal, NotificationFlags.Synchronized, contact.Id, 0, 0);
                }
                foreach (Contact contact in old)
                {
                    if (Contacts.Find(c => c.Id == contact.Id) == null)
                        notify(NotificationEvent.ItemDeletedLocal, NotificationFlags.Synchronized, contact.Id, 0, 0);
                }
            }
        }

        public void SetBusy(bool busy)
        {
            Busy = busy;
        }

        public static List<Contact> ReadContacts()
        {
            List<Contact> contacts = new List<Contact>();
            if (!File.Exists(ContactsFile))
                return contacts;
            foreach (string line in File.ReadAllLines(ContactsFile))
            {
                string[] parts = line.Split('|');
                Contact contact = new Contact();
                if (!int.TryParse(parts[0].Trim(), out contact.Id))
                    continue;
                contact.Line = line;
                object info = contact.Info;
                object email = contact.Email;
                for (int i = 1; i < parts.Length; i++)
                {
                    int split = parts[i].IndexOf('=');
                    string name = parts[i].Substring(0, Math.Max(split, 0)).Trim();
                    string value = parts[i].Substring(split + 1).Trim();
                    if (name.StartsWith("Number"))
                        contact.Numbers[int.Parse(name.Substring(6))] = value;
                    else if (typeof(ContactGeneralInfo).GetField(name) != null)
                        typeof(ContactGeneralInfo).GetField(name).SetValue(info, value);
                    else if (typeof(EmailInfo).GetField(name) != null)
                        typeof(EmailInfo).GetField(name).SetValue(email, value);
                    else if (name.StartsWith("Address") && typeof(AddressInfo).GetField(name.Substring(8)) != null)
                    {
                        object address = contact.Addresses[name[7] - '1'];
                        typeof(AddressInfo).GetField(name.Substring(8)).SetValue(address, value);
                        contact.Addresses[name[7] - '1'] = (AddressInfo)address;
                    }
                    else if (name == "Notes")
                        contact.Notes = value;
                }
                contact.Info = (ContactGeneralInfo)info;
                contact.Email = (EmailInfo)email;
                contacts.Add(contact);
            }
            return contacts;
        }

        /// <summary>
        /// Finds the contact with a number that matches: the stored number's digits, without
        /// leading zeros, end the dialled number's digits. Gives 0 and the contact id, the number
        /// field and the number as stored, or 1 when no contact matches.
        /// </summary>
        public static int IContact_Find(IntPtr app, out int oid, string number, out int category, StringBuilder stored, int length)
        {
            string dialled = Digits(number);
            foreach (Contact contact in Contacts)
            {
                foreach (KeyValuePair<int, string> field in contact.Numbers)
                {
                    string digits = Digits(field.Value).TrimStart('0');
                    if (digits.Length > 0 && dialled.EndsWith(digits))
                    {
                        oid = contact.Id;
                        category = field.Key;
                        stored.Append(field.Value, 0, Math.Min(field.Value.Length, length));
                        return 0;
                    }
                }
            }
            oid = 0;
            category = -1;
            return 1;
        }

        /// <summary>
        /// Reads the e-mail fields of the contact with the id into info. Gives 0, or 1 when no
        /// contact has the id.
        /// </summary>
        public static int IContact_GetEmailInfo(IntPtr app, int oid, ref EmailInfo info)
        {
            Contact contact = Contacts.Find(c => c.Id == oid);
            if (contact == null)
                return 1;
            info = contact.Email;
            return 0;
        }

        /// <summary>
        /// The position of the contact with the id in the store, or -1.
        /// </summary>
        public static int IPOutlookItemCollection_GetIndex(IntPtr root, int oid)
        {
            return Contacts.FindIndex(c => c.Id == oid);
        }

        private static string Digits(string text)
        {
            StringBuilder digits = new StringBuilder();
            foreach (char c in text)
                if (c >= '0' && c <= '9')
                    digits.Append(c);
            return digits.ToString();
        }

        /// <summary>
        /// Reads calls.txt, lines "start|end|number|kind" with times as yyyy-MM-dd HH:mm:ss and
        /// the kind a RecentEntry.EntryKind name (Call when left out), newest call first. Each
        /// row's Token is its line number.
        /// </summary>
        public static List<RecentEntry> ReadCalls()
        {
            List<RecentEntry> calls = new List<RecentEntry>();
            if (!File.Exists(CallsFile))
                return calls;
            string[] lines = File.ReadAllLines(CallsFile);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split('|');
                RecentEntry call = new RecentEntry();
                if (parts.Length < 3 || !DateTime.TryParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out call.LastUsed)
                    || !DateTime.TryParseExact(parts[1].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out call.Added))
                    continue;
                call.Location = parts[2].Trim();
                if (parts.Length > 3)
                    call.Kind = (RecentEntry.EntryKind)Enum.Parse(typeof(RecentEntry.EntryKind), parts[3].Trim());
                call.Token = (uint)(i + 1);
                calls.Add(call);
            }
            calls.Sort(delegate (RecentEntry a, RecentEntry b) { return b.LastUsed.CompareTo(a.LastUsed); });
            return calls;
        }
    }

    /// <summary>
    /// The phone's call log: fills Indexer.Records from calls.txt and reports how many rows
    /// arrived at the top since the last read.
    /// </summary>
    internal class CallLogReader : RecordBase
    {
        private DateTime read;

        public CallLogReader(IntPtr handle) : base(handle)
        {
            Mode = Mode2.CallLog;
        }

        public override bool TryPeekValue(ref int count)
        {
            DateTime stamp = File.GetLastWriteTimeUtc(PhoneStatusWindow.CallsFile);
            count = 0;
            if (stamp == read)
                return true;
            read = stamp;
            List<RecentEntry> calls = PhoneStatusWindow.ReadCalls();
            count = Math.Max(0, calls.Count - Indexer.Records.Count);
            Indexer.Records.Clear();
            Indexer.Records.AddRange(calls);
            return true;
        }
    }

    internal class RecordUpdater : CallLogReader
    {
        public RecordUpdater(IntPtr handle) : base(handle)
        {
            Mode = Mode2.Update;
        }
    }
}
