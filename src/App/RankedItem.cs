using System;
using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// The item spans a range from Rank to Score. CompareTo orders two items only when their ranges
    /// do not overlap.
    /// </summary>
    class RankedItem : IComparable<RankedItem>
    {
        #region 变量

        public string Label;

        public int Rank;

        public int Score;

        public int Index;

        public bool IsActive;

        public EntryKind Owner;

        public bool IsVisible;

        public bool IsLocked;

        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public RankedItem()
        {
            Label = null;
            Rank = 0;

            Score = 0;
            Index = 0;
            IsActive = false;
            Owner = EntryKind.other;
            IsVisible = false;
            IsLocked = false;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="source"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public RankedItem(RankedItem source)
        {
            // Copies every field. Label is a string, so the copy shares the same text.
            Label = source.Label;
            
            Rank = source.Rank;
            Score = source.Score;
            Index = source.Index;
            IsActive = source.IsActive;
            Owner = source.Owner;
            IsVisible = source.IsVisible;
            IsLocked = source.IsLocked;
        }

        #endregion

        #region 公有方法

        /// <summary>
        /// 比较
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public int CompareTo(RankedItem obj)
        {
            // This item sorts after obj when it starts above obj's end.
            if (obj.Score < Rank)
            {
                return 1;
            }
            if (Score < obj.Rank)
            {
                return -1;
            }
            // Items whose ranges overlap or touch compare as equal, so this ordering is not
            // transitive for chains of overlapping items.
            return 0;
        }

        #endregion
    }
}
