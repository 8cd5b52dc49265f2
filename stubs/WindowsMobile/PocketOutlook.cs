// Stand-in for the Pocket Outlook calendar: appointments are device data, read here from the text
// file appointments.txt beside the program, one per line as "yyyy-MM-dd HH:mm|categories|subject".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class Appointment
    {
        public DateTime Start;
        public string Categories = "";
        public string Subject = "";
    }

    public class AppointmentCollection
    {
        private readonly List<Appointment> items;

        internal AppointmentCollection(List<Appointment> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int index]
        {
            get { return items[index]; }
        }
    }

    public class AppointmentFolder
    {
        public AppointmentCollection Items;
    }

    public class OutlookSession : IDisposable
    {
        public static string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appointments.txt");

        public AppointmentFolder Appointments;

        public OutlookSession()
        {
            List<Appointment> items = new List<Appointment>();
            if (File.Exists(DataFile))
            {
                foreach (string line in File.ReadAllLines(DataFile))
                {
                    string[] parts = line.Split('|');
                    DateTime start;
                    if (!DateTime.TryParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
                    {
                        continue;
                    }
                    Appointment appointment = new Appointment();
                    appointment.Start = start;
                    appointment.Categories = parts.Length > 1 ? parts[1].Trim() : "";
                    appointment.Subject = parts.Length > 2 ? parts[2].Trim() : "";
                    items.Add(appointment);
                }
            }
            items.Sort(delegate (Appointment a, Appointment b) { return a.Start.CompareTo(b.Start); });
            Appointments = new AppointmentFolder();
            Appointments.Items = new AppointmentCollection(items);
        }

        public void Dispose()
        {
        }
    }
}
