/*
 * Loads bitmap images from the embedded "FolderBrowser.Properties.Resources" resource set through
 * one lazily created, shared ResourceManager. Each bitmap getter fetches its resource name from a
 * string table, passes it with the shared culture field to GetResourceObject, and casts the result
 * to Bitmap. Both fields are static, so a SetCulture call changes the culture used by every later
 * lookup.
 */
namespace FolderBrowser.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;

    [DebuggerNonUserCode]
    internal partial class Resources
    {
        /// <summary>
        /// Null until Manager is first read; after that it holds the manager that every lookup
        /// uses.
        /// </summary>
        private static ResourceManager resourceManager;
        /// <summary>
        /// Null until SetCulture runs; GetObject treats a null culture as the current UI culture.
        /// </summary>
        private static CultureInfo resourceCulture;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Resources()
        {
            Warmup();
            Warmup(this);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager Manager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (IsSameReference(resourceManager, null))
                {
                    // The base name must match the embedded resource name in the assembly that
                    // defines Resources, or lookups fail with MissingManifestResourceException.
                    ResourceManager manager = new ResourceManager("FolderBrowser.Properties.Resources", ResolveType(typeof(Resources).TypeHandle).Assembly);
                    resourceManager = manager;
                }
                return resourceManager;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining), EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo GetCulture()
        {
            return resourceCulture;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced), MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCulture(object culture)
        {
            // The explicit cast throws InvalidCastException for any non-null object that is not a
            // CultureInfo; passing null restores the current UI culture.
            resourceCulture = (CultureInfo) culture;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Bitmap GetBitmapFirst()
        {
            object bitmap = GetResourceObject(GetManager(), Resources2.StringTable.Text2(0x8652), resourceCulture);
            // A name with no matching resource yields null, which casts to a null Bitmap; a
            // resource of another type makes the cast throw.
            return (Bitmap) bitmap;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Bitmap GetBitmapSecond()
        {
            object bitmap = GetResourceObject(GetManager(), Resources2.StringTable.Text2(0x865e), resourceCulture);
            return (Bitmap) bitmap;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Bitmap GetBitmapThird()
        {
            object bitmap = GetResourceObject(GetManager(), Resources2.StringTable.Text2(0x866e), resourceCulture);
            return (Bitmap) bitmap;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Warmup()
        {
            Diagnostics2.AppConfig.Reset();
        }

        internal static void Warmup(object instance)
        {
        }

        internal static bool AlwaysTrue()
        {
            return true;
        }

        internal static bool AlwaysFalse()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsSameReference(object first, object second)
        {
            return object.ReferenceEquals(first, second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static System.Type ResolveType(System.RuntimeTypeHandle handle)
        {
            return System.Type.GetTypeFromHandle(handle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetManager()
        {
            return Manager;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResourceObject(object manager, object name, object culture)
        {
            // All arguments arrive as object and are cast back here, so a wrong argument type
            // fails at this line.
            return ((ResourceManager) manager).GetObject((string) name, (CultureInfo) culture);
        }
    }
}
