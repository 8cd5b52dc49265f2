/*
 * Maps an entry kind to an IntPtr taken from the shared SpriteHandles table.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace App
{
    internal partial class MainForm2 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IntPtr ResolveSprite(RecentEntry.EntryKind kind)
        {
            // Kind values of 15 and above all share slot 9.
            if (((int) kind) >= 15)
            {
                return SpriteHandles[9];
            }
            // Smaller kind values index the table directly, so kind 3 returns slot 3.
            return SpriteHandles[(int) kind];
        }
    }
}
