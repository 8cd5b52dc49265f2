using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace App
{ 
    partial class ExtendedItem : RankedItem, IComparable<ExtendedItem>
    {
        #region 变量
        /// <summary>
        /// These fields are plain data. Only Index, inherited from RankedItem, takes part in
        /// ordering.
        /// </summary>
        public uint Flags;

        public CellKind Kind;

        public string Details;

        public IntPtr Handle;

        public IntPtr BufferHandle;

        public NativeGdi.NativeSize Source;

        public List<short> ShortItems;

        public int Width;

        public int Height;

        public object Payload;

        public RecentEntry.Category Config;
        #endregion

        public enum CellKind
        {
            Plain, Postal, PostalOnly, NameOnly, Foreign, MultiLine, Empty,
            Title, Caption, Label, Note, Spacer, Divider, Separator, Button,
            HeaderSmall, HeaderMedium, HeaderLarge, GroupStart, LabelRow, GroupText, LabelText, TextLine, ItemEnd, GroupEnd
        }

        #region 辅助
        /// <summary>
        /// 比较
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public int CompareTo(ExtendedItem obj)
        {
            // Orders by Index alone and ignores the range comparison in RankedItem.
            return Index.CompareTo(obj.Index);
        }
        #endregion
    }   
}
