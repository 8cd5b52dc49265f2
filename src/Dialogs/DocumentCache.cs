/*
 * Keeps one shared XmlDocument that callers create or clear, load from a file path, or drop;
 * loading first runs the same create-or-clear step.
 */
namespace Dialogs
{
    using System.Xml;

    internal static class DocumentCache
    {
        public static XmlDocument Document;

        public static void EnsureDocument()
        {
            if (Document == null)
            {
                Document = new XmlDocument();
                // With no resolver, loading does not fetch external resources such as DTDs or
                // entities.
                Document.XmlResolver = null;
                return;
            }
            // A reused document keeps its root element, but the root's children and attributes are
            // removed.
            if (GetRootElement(Document) != null)
            {
                RemoveAllChildren(GetRootElement(Document));
            }
        }

        public static void ReleaseDocument()
        {
            // Any error while clearing is swallowed, so Document is still set to null.
            try
            {
                if (Document != null && GetRootElement(Document) != null)
                {
                    RemoveAllChildren(GetRootElement(Document));
                }
            }
            catch
            {
            }
            Document = null;
        }

        /// <summary>
        /// The path is cast to string in LoadFromPath, so a non-string argument throws
        /// InvalidCastException.
        /// </summary>
        public static void LoadDocument(object path)
        {
            ResetDocument();
            LoadFromPath(Document, path);
        }

        internal static object GetRootElement(object document)
        {
            return ((XmlDocument) document).DocumentElement;
        }

        internal static void RemoveAllChildren(object node)
        {
            ((XmlNode) node).RemoveAll();
        }

        internal static void ResetDocument()
        {
            EnsureDocument();
        }

        internal static void LoadFromPath(object document, object path)
        {
            ((XmlDocument) document).Load((string) path);
        }
    }
}
