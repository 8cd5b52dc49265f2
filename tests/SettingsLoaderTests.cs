using System;
using System.Globalization;
using System.IO;
using Dialogs;
using Xunit;

namespace App.Tests
{
    using SettingsLoader = Dialogs.SettingsLoader;
    // SettingsLoader and SettingsManager keep their state in static fields.
    [Collection("Dialogs.SettingsManager statics")]
    public class SettingsLoaderTests
    {
        static readonly int[] Sections = { 15232, 15376, 15446, 16076, 16178, 16240, 16544, 16684, 16938, 17144, 18782 };

        // Writes the override document into a temp folder and loads it the way the program does.
        // The given sections come first, so they are the ones found; every other section is empty.
        static void LoadDocument(string dir, string sections)
        {
            string xml = "<root>" + sections;
            foreach (int tag in Sections)
            {
                xml += "<_" + tag + "/>";
            }
            string path = Path.Combine(dir, "_19454");
            File.WriteAllText(path, xml + "</root>");
            DocumentCache.LoadDocument(path);
        }

        static void Load(SettingsManager.DisplayMode2 mode)
        {
            SettingsManager.DisplayMode = mode;
            Assert.True(new SettingsLoader().LoadSettings());
        }

        static void InTempFolder(Action<string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                test(dir);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                SettingsManager.ItemStates[23] = SettingsManager.ItemState.Off;
                DocumentCache.ReleaseDocument();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LoadSettingsOverridesDefaultTextsFromDocumentAndRewritesDatePattern()
        {
            InTempFolder(dir =>
            {
                LoadDocument(dir, "<_15232><_15262>Ver</_15262></_15232>"
                    + "<_15446><_15474 _15184=\"UN\"><_15196>c0</_15196><_15196>c1</_15196></_15474></_15446>");
                CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                culture.DateTimeFormat.ShortDatePattern = "_1670 _1678";
                CultureInfo.CurrentCulture = culture;
                SettingsManager.ItemStates[23] = SettingsManager.ItemState.Enabled;

                Load(SettingsManager.DisplayMode2.Document);

                Assert.Equal("Ver", SettingsLoader.VersionText);
                Assert.Equal("UN", SettingsLoader.UserName);
                Assert.Equal(new[] { "c0", "c1" }, SettingsLoader.ColumnNames);
                Assert.Equal("_7060", SettingsLoader.ExportFormat);
                Assert.Equal("_1370", SettingsLoader.ServerAddress);
                Assert.Equal("_1670 _1686", SettingsLoader.CurrentDatePattern);
            });
        }

        [Theory]
        [InlineData((int)SettingsManager.DisplayMode2.Standard, "_6688", "_11006", "_11846")]
        [InlineData((int)SettingsManager.DisplayMode2.Alternative, "_1722", "_4370", "_4892")]
        public void DisplayModeChoosesTheBuiltInTextSet(int mode, string version, string column, string level0)
        {
            InTempFolder(dir =>
            {
                // The document is ignored outside the document mode; with item 23 off the date
                // pattern stays as the culture gives it.
                LoadDocument(dir, "<_15232><_15262>Ver</_15262></_15232>");
                CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                culture.DateTimeFormat.ShortDatePattern = "_1670 _1678";
                CultureInfo.CurrentCulture = culture;

                Load((SettingsManager.DisplayMode2)mode);

                Assert.Equal(version, SettingsLoader.VersionText);
                Assert.Equal(column, SettingsLoader.ColumnNames[0]);
                Assert.Equal("_1558", SettingsLoader.HeaderNames[0]);
                Assert.Equal(17, SettingsLoader.ConfigEntries.Length);
                Assert.Equal(level0, SettingsLoader.ConfigEntries[0]);
                Assert.Equal("", SettingsLoader.ConfigEntries[5]);
                Assert.Equal("_1670 _1678", SettingsLoader.CurrentDatePattern);
            });
        }

        [Fact]
        public void MissingOrEmptyElementsKeepTheDefaultTexts()
        {
            InTempFolder(dir =>
            {
                LoadDocument(dir, "<_15232><_15262></_15262><_15322>A_15210B_15218</_15322></_15232>"
                    + "<_15446><_15474 _15184=\"\"><_15196/><_15196>c1</_15196><_15196>c2</_15196></_15474>"
                    + "<_15500 _15184=\"BP\"><_15196>f0</_15196></_15500></_15446>");

                Load(SettingsManager.DisplayMode2.Document);

                Assert.Equal("_6688", SettingsLoader.VersionText);
                Assert.Equal("_6706", SettingsLoader.CopyrightText);
                Assert.Equal("AB_15226", SettingsLoader.CommentText);
                Assert.Equal("_6934", SettingsLoader.UserName);
                Assert.Equal(new[] { "_11006", "c1" }, SettingsLoader.ColumnNames);
                Assert.Equal("BP", SettingsLoader.BackupPath);
                Assert.Equal(new[] { "f0", "_11072", "_11084" }, SettingsLoader.FieldNames);
            });
        }
    }
}
