using System;
using System.IO;
using System.Windows.Forms;
using Dialogs;
using Xunit;

namespace App.Tests
{
    [Collection("Dialogs.SettingsManager statics")]
    public class SettingsManagerTests
    {
        static string Answer(Action action)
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

        [Fact]
        public void Experiment()
        {
            SettingsManager config = null;
            string caption = Answer(() => config = new SettingsManager("_23930", false));
            Assert.Equal("_21966", caption);
            var m = typeof(SettingsManager).GetMethod("SystemParametersInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(0, m.Invoke(null, new object[] { SettingsManager.SystemParameterAction.GetOemInfo, 256, new System.Text.StringBuilder(256), 0 }));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\smexp", "x", 5, Microsoft.Win32.RegistryValueKind.DWord);
            Console.Error.WriteLine("HOME=" + Environment.GetEnvironmentVariable("HOME") + " REG=" + Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
        }
    }
}
