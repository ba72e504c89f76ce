/*
 * Produces a square bitmap of the icon Windows shows for a slot's file, folder or web address. Get
 * asks the shell for the item's position in the system image list and takes the icon from the
 * large or extra-large list through IImageList. If that yields nothing, it asks the shell for an
 * icon handle directly. The handle is then copied to a bitmap, resized by Scale and destroyed, and
 * any failure returns null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace ToolBelt
{
    /// <summary>Pulls any file's own icon out of Windows for a belt slot.</summary>
    internal static class IconHelper
    {
        /// <summary>
        /// The layout and fixed string lengths must match the native structure, because its
        /// marshalled size is passed to SHGetFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern int SHGetImageList(int list, ref Guid riid, out IImageList ppv);

        [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IImageList
        {
            /// <summary>
            /// Declaration order fixes each method's vtable slot, so the entries before GetIcon
            /// must stay in this order even though only GetIcon is called.
            /// </summary>
            [PreserveSig] int Add(IntPtr a, IntPtr b, ref int c);
            [PreserveSig] int ReplaceIcon(int a, IntPtr b, ref int c);
            [PreserveSig] int SetOverlayImage(int a, int b);
            [PreserveSig] int Replace(int a, IntPtr b, IntPtr c);
            [PreserveSig] int AddMasked(IntPtr a, int b, ref int c);
            [PreserveSig] int Draw(IntPtr a);
            [PreserveSig] int Remove(int a);
            [PreserveSig] int GetIcon(int i, int flags, ref IntPtr icon);
        }

        /// <summary>
        /// SHGFI_LARGEICON is zero, so OR-ing it into a flag set changes no bits.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SYSICONINDEX = 0x000004000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x000000080;
        private const int SHIL_LARGE = 0;
        private const int SHIL_EXTRALARGE = 2;
        private const int ILD_TRANSPARENT = 1;

        /// <summary>Returns an icon for this slot, or null.</summary>
        public static Bitmap Get(Slot slot, int size)
        {
            if (slot == null || slot.IsEmpty) return null;
            try
            {
                string path;
                uint flags = SHGFI_SYSICONINDEX;
                uint fileAttrs = 0;
                // A web address has no file to inspect, so the shell is asked for the icon of the
                // .html extension. SHGFI_USEFILEATTRIBUTES makes it answer from the name and the
                // normal-file attribute without touching the disk.
                if (slot.IsUrl) { path = ".html"; flags |= SHGFI_USEFILEATTRIBUTES; fileAttrs = FILE_ATTRIBUTE_NORMAL; }
                else
                {
                    path = slot.ExpandedTarget;
                    if (!File.Exists(path) && !Directory.Exists(path)) return null;
                }

                SHFILEINFO sh = new SHFILEINFO();
                // With only SHGFI_SYSICONINDEX set, this call fills in sh.iIcon, the item's index
                // in the system image list, and returns no icon handle.
                SHGetFileInfo(path, fileAttrs, ref sh, (uint)Marshal.SizeOf(sh), flags);

                IntPtr hIcon = IntPtr.Zero;
                // The big icons live in the system's extra-large image list.
                Guid iid = typeof(IImageList).GUID;
                IImageList list;
                // Sizes above 32 read the extra-large list so the picture is shrunk rather than
                // stretched: a request for 40 takes the bigger icon and Scale brings it down to
                // 40.
                int which = size > 32 ? SHIL_EXTRALARGE : SHIL_LARGE;
                if (SHGetImageList(which, ref iid, out list) == 0 && list != null)
                    list.GetIcon(sh.iIcon, ILD_TRANSPARENT, ref hIcon);

                if (hIcon == IntPtr.Zero)
                {
                    SHFILEINFO sh0 = new SHFILEINFO();
                    // Asks the shell for an icon handle directly, keeping the USEFILEATTRIBUTES
                    // bit only for web addresses.
                    SHGetFileInfo(path, fileAttrs, ref sh0, (uint)Marshal.SizeOf(sh0),
                        SHGFI_ICON | SHGFI_LARGEICON | (flags & SHGFI_USEFILEATTRIBUTES));
                    hIcon = sh0.hIcon;
                }
                if (hIcon == IntPtr.Zero) return null;

                Bitmap result;
                using (Icon ic = Icon.FromHandle(hIcon))
                using (Bitmap raw = ic.ToBitmap())
                    result = Scale(raw, size);
                // Icon.FromHandle does not take ownership of the handle, so it is destroyed here
                // once the bitmap copy exists.
                DestroyIcon(hIcon);
                return result;
            }
            catch { return null; }
        }

        /// <summary>Resizes a picture without smearing it.</summary>
        public static Bitmap Scale(Image src, int size)
        {
            // The result is always a size-by-size square, so a non-square source is stretched. A
            // size of zero or less makes the Bitmap constructor throw, which Get turns into null.
            Bitmap result = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, size, size);
            }
            return result;
        }
    }
}
