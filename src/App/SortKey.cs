using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Orders by PrimaryKey, then SecondaryKey, then TertiaryKey. The other fields never affect the
    /// order.
    /// </summary>
    class SortKey : IComparable<SortKey>
    {
        #region 变量

        public string PrimaryKey;
        public string SecondaryKey;
        public string TertiaryKey;
        public string Description;
        public string Owner;
        public string Tag;
        public int Priority;
        public int Revision;
        public List<ushort> ShortValues;
        public bool IsEnabled;

        public List<byte> ByteValues;
        #endregion

        #region 构造函数

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SortKey()
        {
            // The keys start as empty strings, so CompareTo does not meet a null key unless a
            // caller assigns one.
            PrimaryKey = "";
            SecondaryKey = "";
            TertiaryKey = "";
            Priority = 0;
            Revision = 0;
            ShortValues = new List<ushort>();
            IsEnabled = false;
            // ByteValues stays null until a caller supplies a list, unlike ShortValues.
            ByteValues = null;
        }

        #endregion



        #region 公共方法

        /// <summary>
        /// 比较
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public int CompareTo(SortKey obj)
        {
            // Equality here is ordinal, but string.CompareTo uses culture rules, so keys that
            // differ may still compare as 0. A null obj throws.
            if (PrimaryKey == obj.PrimaryKey)
            {
                if (SecondaryKey == obj.SecondaryKey)
                {
                    return TertiaryKey.CompareTo(obj.TertiaryKey);
                }
                return SecondaryKey.CompareTo(obj.SecondaryKey);
            }
            return PrimaryKey.CompareTo(obj.PrimaryKey);
        }

        #endregion

    }
}
