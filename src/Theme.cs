/*
 * Holds the fixed colours shared by the belt's controls: Back and Tile for faces, Hover for the
 * item under the mouse, Text for names and clock, and the two dots.
 */
using System.Drawing;

namespace ToolBelt
{
    /// <summary>The belt's colours, in one place so every control paints alike.</summary>
    internal static class Theme
    {
        public static readonly Color Back = Color.FromArgb(0x20, 0x22, 0x28);
        public static readonly Color Tile = Color.FromArgb(0x2C, 0x2F, 0x37);
        public static readonly Color Hover = Color.FromArgb(0x3E, 0x43, 0x4F);
        public static readonly Color Text = Color.FromArgb(0xEE, 0xEE, 0xF0);
        public static readonly Color UpdateDot = Color.FromArgb(0xFF, 0x8A, 0x00);
        public static readonly Color AdminDot = Color.FromArgb(0x3A, 0x8D, 0xFF);
    }
}
