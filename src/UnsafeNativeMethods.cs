using System;
using System.Runtime.InteropServices;

namespace OblaLio.Win32
{
    /// <summary>
    /// The indices GetDeviceCaps takes.
    /// </summary>
    public enum DeviceCap
    {
        /// <summary>
        /// Width of the screen in pixels.
        /// </summary>
        HORZRES = 8,

        /// <summary>
        /// Height of the screen in pixels.
        /// </summary>
        VERTRES = 10
    }

    /// <summary>
    /// The Video for Windows and GDI calls, with the structures they take, in the Windows SDK's layouts.
    /// </summary>
    public static class UnsafeNativeMethods
    {
        /// <summary>
        /// The modes ICOpen takes.
        /// </summary>
        public enum ICMODE
        {
            /// <summary>
            /// Opens the compressor only to ask it for information.
            /// </summary>
            ICMODE_QUERY = 4
        }

        /// <summary>
        /// The modes AVIFileOpen takes.
        /// </summary>
        [Flags]
        public enum OF
        {
            /// <summary>
            /// Opens the file for writing.
            /// </summary>
            OF_WRITE = 0x00000001,

            /// <summary>
            /// Creates a new file, or empties an existing one.
            /// </summary>
            OF_CREATE = 0x00001000
        }

        /// <summary>
        /// The raster operations BitBlt takes.
        /// </summary>
        public enum TernaryRasterOperations : uint
        {
            /// <summary>
            /// Copies the source rectangle directly to the destination rectangle.
            /// </summary>
            SRCCOPY = 0x00CC0020
        }

        /// <summary>
        /// A rectangle by its edges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Describes an installed compressor (ICINFO).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ICINFO
        {
            public int dwSize;
            public int fccType;
            public int fccHandler;
            public int dwFlags;
            public int dwVersion;
            public int dwVersionICM;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String szName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szDriver;
        }

        /// <summary>
        /// The compressor settings AVIMakeCompressedStream takes (AVICOMPRESSOPTIONS).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AVICOMPRESSOPTIONS
        {
            public uint fccType;
            public uint fccHandler;
            public uint dwKeyFrameEvery;
            public uint dwQuality;
            public uint dwBytesPerSecond;
            public uint dwFlags;
            public IntPtr lpFormat;
            public uint cbFormat;
            public IntPtr lpParms;
            public uint cbParms;
            public uint dwInterleaveEvery;
        }

        /// <summary>
        /// Describes a new stream (AVISTREAMINFOW).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AVISTREAMINFO
        {
            public int fccType;
            public int fccHandler;
            public int dwFlags;
            public int dwCaps;
            public short wPriority;
            public short wLanguage;
            public int dwScale;
            public int dwRate;
            public int dwStart;
            public int dwLength;
            public int dwInitialFrames;
            public int dwSuggestedBufferSize;
            public int dwQuality;
            public int dwSampleSize;
            public RECT rcFrame;
            public int dwEditCount;
            public int dwFormatChangeCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public ushort[] szName;
        }

        /// <summary>
        /// Describes the frames of a video stream (BITMAPINFOHEADER).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        /// <summary>
        /// Packs two 16 bit values into one 32 bit value, the first into the low word.
        /// </summary>
        public static uint MakeUInt32(short low, short high)
        {
            return (uint)((ushort)low | ((ushort)high << 16));
        }

        [DllImport("winmm.dll")]
        public static extern int mmioStringToFOURCC(String sz, int uFlags);

        [DllImport("msvfw32.dll")]
        public static extern bool ICInfo(int fccType, int fccHandler, IntPtr lpicinfo);

        [DllImport("msvfw32.dll")]
        public static extern IntPtr ICOpen(int fccType, int fccHandler, ICMODE wMode);

        [DllImport("msvfw32.dll")]
        public static extern int ICGetInfo(IntPtr hic, IntPtr picinfo, int cb);

        [DllImport("msvfw32.dll")]
        public static extern int ICClose(IntPtr hic);

        [DllImport("avifil32.dll")]
        public static extern void AVIFileInit();

        [DllImport("avifil32.dll")]
        public static extern void AVIFileExit();

        [DllImport("avifil32.dll")]
        public static extern int AVIFileOpen(out IntPtr ppfile, String szFile, OF uMode, int lpHandler);

        [DllImport("avifil32.dll")]
        public static extern int AVIFileRelease(IntPtr pfile);

        [DllImport("avifil32.dll", CharSet = CharSet.Unicode)]
        public static extern int AVIFileCreateStream(IntPtr pfile, out IntPtr ppavi, IntPtr psi);

        [DllImport("avifil32.dll")]
        public static extern int AVIMakeCompressedStream(out IntPtr ppsCompressed, IntPtr psSource, IntPtr lpOptions, int pclsidHandler);

        [DllImport("avifil32.dll")]
        public static extern int AVIStreamSetFormat(IntPtr pavi, int lPos, ref BITMAPINFOHEADER lpFormat, int cbFormat);

        [DllImport("avifil32.dll")]
        public static extern int AVIStreamWrite(IntPtr pavi, int lStart, int lSamples, IntPtr lpBuffer, int cbBuffer, int dwFlags, int plSampWritten, int plBytesWritten);

        [DllImport("avifil32.dll")]
        public static extern int AVIStreamRelease(IntPtr pavi);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
