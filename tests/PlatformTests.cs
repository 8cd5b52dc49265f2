using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dialogs;
using Xunit;

namespace App.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void HighResolutionTimerMeasuresElapsedTimeThroughTheNativeCounter()
        {
            HighResolutionTimer timer = new HighResolutionTimer();
            long before = timer.GetTimestamp();
            Thread.Sleep(50);
            long elapsed = timer.GetElapsedMicroseconds(timer.GetTimestamp(), before);
            Assert.InRange(elapsed, 40000, 2000000);
        }

        [Fact]
        public void SortKeysOrderByPrimaryThenSecondaryThenTertiary()
        {
            List<SortKey> keys = new List<SortKey>
            {
                Key("b", "a", "a"),
                Key("a", "b", "a"),
                Key("a", "a", "b"),
                Key("a", "a", "a"),
            };
            keys.Sort();
            Assert.Equal(new[] { "aaa", "aab", "aba", "baa" }, keys.ConvertAll(k => k.PrimaryKey + k.SecondaryKey + k.TertiaryKey).ToArray());
        }

        private static SortKey Key(string primary, string secondary, string tertiary)
        {
            SortKey key = new SortKey();
            key.PrimaryKey = primary;
            key.SecondaryKey = secondary;
            key.TertiaryKey = tertiary;
            key.Description = "ignored " + tertiary;
            return key;
        }

        [Fact]
        public void DocumentCacheLoadsReusesAndReleasesTheDocument()
        {
            string path = Path.Combine(Path.GetTempPath(), "doccache-" + Path.GetRandomFileName() + ".xml");
            File.WriteAllText(path, "<_100><_200>text</_200></_100>");
            try
            {
                DocumentCache.LoadDocument(path);
                XmlDocument loaded = DocumentCache.Document;
                Assert.Equal("text", loaded.DocumentElement["_200"].InnerText);

                // Reuse keeps the same object and empties it under its root.
                DocumentCache.EnsureDocument();
                Assert.Same(loaded, DocumentCache.Document);
                Assert.False(loaded.DocumentElement.HasChildNodes);

                DocumentCache.ReleaseDocument();
                Assert.Null(DocumentCache.Document);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DocumentCacheResolvesNoExternalEntities()
        {
            string dir = Path.Combine(Path.GetTempPath(), "doccache-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "outside.txt"), "secret");
                string path = Path.Combine(dir, "doc.xml");
                File.WriteAllText(path, "<!DOCTYPE r [<!ENTITY e SYSTEM \"outside.txt\">]><r>&e;</r>");
                DocumentCache.ReleaseDocument();
                DocumentCache.LoadDocument(path);
                Assert.DoesNotContain("secret", DocumentCache.Document.DocumentElement.InnerText);
            }
            finally
            {
                DocumentCache.ReleaseDocument();
                Directory.Delete(dir, true);
            }
        }
    }
}
