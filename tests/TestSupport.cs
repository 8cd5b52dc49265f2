using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace App.Tests
{
    // Helpers several test classes share.
    internal static class TestSupport
    {
        // Layout (theme) files in their read order: c colour (n, default 7), f font (Tahoma 8,
        // style n, default Regular), p placement (40, 20, kind n, flag 0, size 0x0), o point
        // (10, 4), u1/u2/u4 numbers (n, default 0), s string; {n} come from the arguments.
        internal const string Legacy = "u4:{0} u1:{1} c  f p u1 c c  o f p c c  f p c u1  f p c  f p c c  f p c c  f p c  "
            + "f c c o u2  u2 u2 u2 u2  s o  f p c  f p c  o c f p c c  f p c c  s f p u2 u2 u2 u2 u2 u2  u1 u2 u2 u2 u2 u2 u2";
        internal const string Current = "u4:{0} u1:{1} c:{2}  f:{3} p c u1 c  o f p c c  o f p c c  f p c u1  f p c  f p c c  f p c c  f p c u1 c  "
            + "f c c o u2  u2 u2 u2 u2  u1:{4} o u2:{5} u2 u2:{6} u2:{7} u2:{8} u2:{9}  f p c  f p c  o c f p c c  f p c c  p c c  "
            + "o c u1 u2:4660 u1 f p c  o f p c c u1 c c  o  o f p c c u1 c c  o c f p c  o c p c c  p c c  o c p c c  p c c";

        // Writes a layout file from the recipe into dir under a new name; returns its path.
        internal static string WriteLayout(string dir, string recipe, params object[] args)
        {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                foreach (string token in string.Format(recipe, args).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] t = token.Split(':');
                    int n = t.Length > 1 ? int.Parse(t[1]) : -1, v = Math.Max(n, 0);
                    switch (t[0])
                    {
                        case "u4": w.Write((uint)v); break;
                        case "u2": w.Write((ushort)v); break;
                        case "u1": w.Write((byte)v); break;
                        case "s": w.Write(""); break;
                        case "o": w.Write((short)10); w.Write((short)4); break;
                        case "c": for (int i = 0; i < 3; i++) w.Write((ushort)(n < 0 ? 7 : n)); break;
                        case "f": w.Write("Tahoma"); w.Write((byte)8); w.Write((byte)(n < 0 ? 2 : n)); break;
                        case "p": w.Write((short)40); w.Write((short)20); w.Write((byte)v); w.Write((byte)0); w.Write(0); break;
                    }
                }
            return path;
        }

        // Runs the action and closes the message box it shows, if any; returns that box's caption.
        internal static string Answer(Action action)
        {
            string caption = null;
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    caption = form.Text;
                    form.Close();
                    break;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return caption;
        }

        // The settings key that LoadSettings opens in the coredll registry stand-in.
        internal static IntPtr SettingsKey()
        {
            IntPtr key;
            Assert.Equal(0, ContactSettings.RegCreateKeyEx(ContactSettings.HkeyCurrentUser, "_26924", 0, null, 0, 0, IntPtr.Zero, out key, IntPtr.Zero));
            return key;
        }

        internal static void SetDword(string name, int value)
        {
            ContactSettings.RegSetValueEx(SettingsKey(), name, 0, 4, ref value, 4);
        }

        // Sets a field of a contacts window made without its constructor.
        internal static void Set(MainForm2 form, string name, object value)
        {
            typeof(MainForm2).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).SetValue(form, value);
        }
    }
}
