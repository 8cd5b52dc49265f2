using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Sorts by Text alone, replacing the range-based order inherited from RankedItem.
    /// </summary>
    class TextItem : RankedItem, IComparable<TextItem>
    {
        #region 变量

        public char Separator;
        
        public string Text;
        
        public string Caption;

        public List<short> Codes;
        #endregion

        /// <summary>
        /// Only items made with withCodes get a Codes list. A row starts with an empty second line,
        /// which DrawItems leaves out.
        /// </summary>
        public TextItem(bool withCodes)
        {
            Caption = "";
            if (withCodes)
            {
                Codes = new List<short>();
            }
        }

        #region 辅助函数

        /// <summary>
        /// 比较
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public int CompareTo(TextItem obj)
        {
            // A null Text on this item throws. Comparison is culture-sensitive.
            return Text.CompareTo(obj.Text);
        }
        #endregion
    }   
}
