using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Gives each new instance the next slot in a rotating sequence shared by all instances.
    /// </summary>
    class SlotAllocator
    {
        #region 静态字段
        private static uint nextId = 0;

        public static int GlobalLevel = 0;

        /// <summary>
        /// Changing Modulus affects only instances created afterwards.
        /// </summary>
        public static int Modulus = 2;
        #endregion

        #region instance fields
        public int Slot;

        public int HeadIndex;

        public int TailIndex;

        public int Anchor;

        /// <summary>
        /// -1 marks each index as not yet set.
        /// </summary>
        public int Cursor;
        #endregion

        #region 构造函数
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SlotAllocator()
        {
            // The shared counter increments before the modulus is taken, so with Modulus 2 the
            // slots run 1, 0, 1, 0. A Modulus of 0 throws.
            Slot = (int)(++nextId % Modulus);
            HeadIndex = -1;
            TailIndex = -1;
            Anchor = -1;
            Cursor = -1;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="tag"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SlotAllocator(int tag)
        {
            // An explicit tag skips the rotation and leaves the shared counter unchanged.
            Slot = tag;
            HeadIndex = -1;
            TailIndex = -1;
            Anchor = -1;
            Cursor = -1;
        }
        #endregion

        #region 辅助函数
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static void SetGlobalLevel(int value)
        {
            GlobalLevel = value;
        }
        #endregion
    }   
}
