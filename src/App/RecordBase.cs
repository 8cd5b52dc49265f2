/*
 * Defines a base class holding a mode, a nested Header struct and Record class, and virtual
 * members whose base versions do nothing or return false, for subclasses to override.
 */
using System;

namespace App
{
    partial class RecordBase
    {
        public Mode2 Mode;

        public enum Mode2 { None = 0, CallLog = 1, Update = 2 }

        public enum RecordKind { }

        public RecordBase(IntPtr obj)
        {
            // default(Mode2) is 0, which is None; the handle argument is not stored.
            Mode = default(Mode2);
        }

        public struct Header
        {
            public Int64 Ticks;
            public Int64 Stamp;
            public UInt32 Version;
            public IntPtr Context;
            public IntPtr Parent;
            public IntPtr Owner;
            public UInt32 Marks;
        }

        public class Record
        {
            public UInt32 Id;
            public DateTime Created;
            public DateTime Updated;
            public RecordKind Payload;
            public String Title;
            public String Subtitle;
            public String Path;
            public String Description;
            public UInt32 Size;
            public bool Hidden;
        }

        /// <summary>
        /// The base version returns false and leaves count unchanged.
        /// </summary>
        public virtual bool TryPeekValue(ref int count)
        {
            return false;
        }

        public virtual void SetFlag(Int32 index, bool enabled)
        {
        }

        public virtual void Reset()
        {
        }

        public virtual bool IsHandleValid(IntPtr handle)
        {
            return false;
        }
    }
}
