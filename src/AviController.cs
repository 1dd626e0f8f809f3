using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using OblaLio.Win32;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing.Imaging;
using OblaLio.Journal;

namespace OblaLio.Avi
{
    /// <summary>
    /// The possible recording modes for what the AVI recording will encompass.
    /// </summary>
    public enum Record
    {
        /// <summary>
        /// This option will only record the contents of the scene editor.  That is, it sizes the bitmap to the render window
        /// in the scene editor.
        /// </summary>
        Scene,

        /// <summary>
        /// This option records the whole OblaLio window.
        /// </summary>
        Application,

        /// <summary>
        /// This option resizes the bitmaps to the entire screen; effectivly capturing OblaLio AND anything else on the screen at the time.
        /// </summary>
        Screen
    }

    public delegate void AddFrameEvent(bool success, int frameCnt);

    /// <summary>
    /// The AviController class handles the animation and video production of any scene state.  Typically, this is useful
    /// for training or product demos.
    /// </summary>
    public class AviController
    {
        public static class FourCC
        {
            public static int VIDS = UnsafeNativeMethods.mmioStringToFOURCC("vids", 0);
            public static int VIDC = UnsafeNativeMethods.mmioStringToFOURCC("vidc", 0);
            public static int TSCC = UnsafeNativeMethods.mmioStringToFOURCC("tscc", 0);
            public static int ISCC = UnsafeNativeMethods.mmioStringToFOURCC("ISCC", 0);
            public static int MRLE = UnsafeNativeMethods.mmioStringToFOURCC("MRLE", 0);
        }

        public static AddFrameEvent OnAddFrame;

        static bool drawCursor;

        static bool initialized;
        Record recordMode;
        protected Control mainForm;
        protected IntPtr aviFile;
        protected IntPtr aviStream;
        protected IntPtr compressedStream;
        protected IntPtr stream;        // This is the pointer to the stream (either the compressed stream or the uncompressed avi stream.
        protected bool addFrame;    // if false, the frame will be dropped
        int frameRate;

        int frameCount;
        int imageWidth;
        int imageHeight;
        int frameWidth;
        int frameHeight;
        int frameSize;
        int frameBpp;
        IntPtr imageDC = IntPtr.Zero;
        IntPtr compatibleBitmap = IntPtr.Zero;
        Rectangle imageRect;
        Rectangle frameRect;

        double frameScale;
        PixelFormat framePixelFormat;
        bool ignoreSkipFrame;   //!< When true, ignore the skip flag and capture every frame, typically to be fixed and re-encoded later at a higher frame rate.

        bool skipNextFrame;   //!< A flag to drop a frame (it may be easier to set until you need it and then set it back)

        public AviController()
        {
        }

        /// <summary>
        /// The only initializtion one should ever need to do!!
        /// </summary>
        /// <param name="mainform">The main form of the OblaLio window (or whatever window your application resides on)</param>
        public void Initialize(Control mainform)
        {
            // Each controller keeps its main form. The rest runs only once per process because
            // the flag is static; each OpenAvi adds its own AVIFileInit for its AVIFileExit.
            mainForm = mainform;

            if (!initialized)
            {
                UnsafeNativeMethods.AVIFileInit();

                // Windows builds before 6.0.5243 do not include the cursor in the screen copy, so
                // on those builds it is drawn onto each frame by hand.
                drawCursor = Environment.OSVersion.Version.CompareTo(new Version(6, 0, 5243)) < 0;

                initialized = true;
                
            }

        }

        /// <summary>
        /// Find all the video encoders installed on this system.  
        /// This method is helpful if you want to present a pick list of video codecs to the user.
        /// </summary>
        /// <returns>Returns a dictionary mapping the FourCC number to the Codec the fourcc number represents.</returns>
        public Dictionary<int, String> GetInstalledVideoCodecs()
        {
            IntPtr handle = IntPtr.Zero;
            int fccType = AviController.FourCC.VIDC;
            int sizeICInfo = Marshal.SizeOf(typeof(UnsafeNativeMethods.ICINFO));
            UnsafeNativeMethods.ICINFO ICInfo;
            IntPtr pICInfo = Marshal.AllocHGlobal(sizeICInfo);
            Dictionary<int, String> result = new Dictionary<int, String>();

            try
            {
                for (int i = 0; UnsafeNativeMethods.ICInfo(fccType, i, pICInfo); i++)
                {
                    ICInfo = (UnsafeNativeMethods.ICINFO)Marshal.PtrToStructure(pICInfo, typeof(UnsafeNativeMethods.ICINFO));
                    handle = UnsafeNativeMethods.ICOpen(ICInfo.fccType, ICInfo.fccHandler, UnsafeNativeMethods.ICMODE.ICMODE_QUERY);

                    if (handle != IntPtr.Zero)
                    {
                        // ICGetInfo fills in the name and description, which the enumeration
                        // result alone does not provide. The buffer is reused for every codec.
                        UnsafeNativeMethods.ICGetInfo(handle, pICInfo, sizeICInfo);
                        ICInfo = (UnsafeNativeMethods.ICINFO)Marshal.PtrToStructure(pICInfo, typeof(UnsafeNativeMethods.ICINFO));

                        // Codecs are keyed by handler, so duplicates are dropped, and MRLE is
                        // always left out of the list.
                        if (!result.ContainsKey(ICInfo.fccHandler) && ICInfo.fccHandler != FourCC.MRLE)
                        {
                            result.Add(ICInfo.fccHandler, String.Format("{0}\n{1}", ICInfo.szName, ICInfo.szDescription));
                        }

                        UnsafeNativeMethods.ICClose(handle);
                    }
                }




            }
            catch
            {
                result.Clear();
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(pICInfo);
            }

            return result;
        }

        /// <summary>
        /// Opens the AVI file and sets it's configuration.  Frame Rate Default (10fps), Frame Scale Default (100%), and Pixel Depth Default (16bpp).
        /// </summary>
        /// <param name="fileName">Name of the AVI file.</param>
        /// <param name="ignoreSkipFrame">When true, ignore the skip flag and capture every frame, typically to be fixed and re-encoded later at a higher frame rate.</param>
        /// <param name="recordMode">Determines how a bitmap is resized when capturing screen shots.</param>
        /// <param name="control">The control whose needs to be captured (ignored if capturing the whole application or screen).</param>
        /// <param name="frameRate">The rate at which to capture images in frames per second.</param>
        /// <param name="pixelDepth">The pixel depth of the bitmap.</param>
        /// <returns>true if the file successfully created, false otherwise.</returns>
        public bool OpenAvi(String fileName, bool ignoreSkipFrame, Record recordMode, Control control, int frameRate = 10, int pixelDepth = 16)
        {
            int sizeTSCCState = Marshal.SizeOf(typeof(TSCC.TSCCSTATE));
            IntPtr pTSCCState = Marshal.AllocHGlobal(sizeTSCCState);
            TSCC.TSCCSTATE tsccState = new TSCC.TSCCSTATE();

            // A key of zero or less keeps encodeKey at 0, which the struct field documents as the
            // default tables.
            if (CommandLine.Instance.TSCCKey > 0)
            {
                tsccState.encodeKey = (UInt32)CommandLine.Instance.TSCCKey;
            }

            tsccState.fccHandler = (UInt32)FourCC.TSCC;
            tsccState.version = TSCC.Version;
            // The field comment gives a range of 0 to 10000, with -1 meaning default.
            tsccState.quality = 9;  // Valid values are between 0 (none) to 10,000 (phenominal)

            Marshal.StructureToPtr(tsccState, pTSCCState, false);

            int sizeAviCompressOptions = Marshal.SizeOf(typeof(UnsafeNativeMethods.AVICOMPRESSOPTIONS));
            IntPtr pOptions = Marshal.AllocHGlobal(sizeAviCompressOptions);
            UnsafeNativeMethods.AVICOMPRESSOPTIONS options = new UnsafeNativeMethods.AVICOMPRESSOPTIONS()
            {
                fccType = (uint)FourCC.VIDS,
                fccHandler = (uint)FourCC.TSCC,
                dwKeyFrameEvery = 50,
                dwQuality = 0,
                dwFlags = 12,
                dwBytesPerSecond = 0,
                lpFormat = IntPtr.Zero,
                cbFormat = 0,
                lpParms = pTSCCState,
                cbParms = (uint)sizeTSCCState,
                dwInterleaveEvery = 0,
            };
            Marshal.StructureToPtr(options, pOptions, false);

            // The native buffers only need to live until OpenAvi returns, because the compressed
            // stream is created inside that call. They are freed afterwards.
            bool success = OpenAvi(fileName, ignoreSkipFrame, recordMode, control, frameRate, 1.0d, pixelDepth, FourCC.TSCC, pOptions);

            if (pTSCCState != IntPtr.Zero)
                Marshal.FreeHGlobal(pTSCCState);

            Marshal.FreeHGlobal(pOptions);

            return success;
        }

        /// <summary>
        /// Opens the AVI file and sets it's configuration.  Override the frame rate, frame scale, and pixel depth to determine how the AVI file is created/encoded.
        /// </summary>
        /// <param name="fileName">Name of the AVI file.</param>
        /// <param name="ignoreSkipFrame">When true, ignore the skip flag and capture every frame, typically to be fixed and re-encoded later at a higher frame rate.</param>
        /// <param name="recordMode">Determines how a bitmap is resized when capturing screen shots.</param>
        /// <param name="control">The control whose needs to be captured (ignored if capturing the whole application or screen).</param>
        /// <param name="frameRate">The rate at which to capture images in frames per second.</param>
        /// <param name="frameScale">The scale at which to resize all the frames (for exmaple, 0.1 at 640x480 is 64x48)</param>
        /// <param name="pixelDepth">The pixel depth of the bitmap.</param>
        /// <param name="fccHandler">The fourcc number of the ICM codec to encode the frames.</param>
        /// <param name="options">Pointer to the AVICOMPRESSOPTION structor.</param>
        /// <returns>true if the file successfully created, false otherwise.</returns>
        public bool OpenAvi(String fileName, bool ignoreSkipFrame, Record recordMode, Control control, int frameRate, double frameScale, int pixelDepth, int fccHandler, IntPtr options)
        {
            bool success = false;
        
            if (initialized)
            {
                frameCount = 0;
                stream = IntPtr.Zero;
                this.ignoreSkipFrame = ignoreSkipFrame;
                this.frameRate = frameRate;
                this.frameScale = frameScale;
                this.frameBpp = pixelDepth;
                this.recordMode = recordMode;
                
                // Screen mode sizes the capture to the full desktop resolution. The other modes
                // use the main form or the given control.
                if (recordMode == Record.Screen)
                {
                    IntPtr desktop = UnsafeNativeMethods.GetDesktopWindow();
                    IntPtr desktopDC = UnsafeNativeMethods.GetWindowDC(desktop);

                    imageWidth = UnsafeNativeMethods.GetDeviceCaps(desktopDC, (int)DeviceCap.HORZRES);
                    imageHeight = UnsafeNativeMethods.GetDeviceCaps(desktopDC, (int)DeviceCap.VERTRES);

                    UnsafeNativeMethods.ReleaseDC(desktop, desktopDC);
                }
                else
                {
                    Control window = recordMode == Record.Application ? mainForm : control;
                    imageWidth = window.Width;
                    imageHeight = window.Height;
                }

                // Rounds to the nearest pixel. For example, 641 at a scale of 0.5 gives 320.5 plus
                // 0.5, which truncates to 321.
                frameWidth = (int)((imageWidth * frameScale) + 0.5d);
                frameHeight = (int)((imageHeight * frameScale) + 0.5d);
                imageRect = new Rectangle(0, 0, imageWidth, imageHeight);
                frameRect = new Rectangle(0, 0, frameWidth, frameHeight);

                if( frameBpp == 32)
                {
                    framePixelFormat = PixelFormat.Format32bppRgb;
                    // 32bpp rows are always a multiple of 4 bytes, so no padding term is needed.
                    frameSize = ((frameWidth * 4) * frameHeight);
                }
                else if( frameBpp == 24)
                {
                    framePixelFormat = PixelFormat.Format24bppRgb;
                    // Each 24bpp row is padded up to a multiple of 4 bytes, as DIB rows are. For
                    // example, a width of 641 gives 1923 bytes per row, rounded up to 1924, then
                    // multiplied by the height.
                    frameSize = ((((frameWidth * 3) + 3) & (~3)) * frameHeight);
                }
                else
                {
                    framePixelFormat = PixelFormat.Format16bppRgb555;
                    // 16bpp rows are padded to 4 bytes in the same way, so an odd width adds 2
                    // bytes per row. For example, a width of 641 gives 1282 bytes per row, rounded
                    // up to 1284.
                    frameSize = ((((frameWidth * 2) + 3) & (~3)) * frameHeight);
                }

                // Any existing file is removed first, so each recording starts from an empty file.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                // Matched by the AVIFileExit below on failure, or in CloseAvi.
                UnsafeNativeMethods.AVIFileInit();

                if (UnsafeNativeMethods.AVIFileOpen(out aviFile, fileName, UnsafeNativeMethods.OF.OF_WRITE | UnsafeNativeMethods.OF.OF_CREATE, 0) == 0)
                {
                    success = OpenStream(fccHandler, options);
                }

                // A failed AVIFileOpen leaves aviFile without a handle, so only an opened file is
                // released.
                if (!success)
                {
                    if (aviFile != IntPtr.Zero)
                        UnsafeNativeMethods.AVIFileRelease(aviFile);
                    UnsafeNativeMethods.AVIFileExit();
                    aviFile = IntPtr.Zero;
                }
            }

            return success;
        }

        /// <summary>
        /// Get or Sets the frame scale.  
        /// 
        /// When setting the frame scale, the operation is ignored when the value is the same as the current frame scale or is not greater than 0 and at most 1.
        /// </summary>
        public double FrameScale
        {
            get { return frameScale; }

            set
            {
                // Zero, negative values and anything above 1 are ignored, so frames are never
                // upscaled. The new scale is only used by the next OpenAvi call.
                if (value != frameScale && value > 0.0d && value <= 1.0d)
                {
                    frameScale = value;
                }
            }

        }

        /// <summary>
        /// Get or sets if the next frame should be skipped (typically when you're changing the scene).
        /// </summary>
        public bool SkipNextFrame
        {
            get { return skipNextFrame; }
            set { skipNextFrame = value; }
        }

        /// <summary>
        /// Adds the current snapshot of the scene to the AVI file if the skip frame (SkipNextFrame) flag is not set or skip frames are ignored (ignoreSkipFrame).
        /// </summary>
        /// <param name="scene">The control in which the snapshot will be captured, ignored if not needed.</param>
        /// <returns>true if the frame was added, false otherwise</returns>
        public bool TryAddFrame(Control scene)
        {
            bool success = false;

            if (addFrame)
            {
                // The skip flag only affects a single call. It is cleared afterwards whether or
                // not a frame was captured, but only while recording.
                if (!skipNextFrame || ignoreSkipFrame)
                {
                    Bitmap bitmap = GetSnapShot(scene);

                    if (bitmap != null)
                    {
                        success = AddFrameInternal(bitmap);
                        bitmap.Dispose();

                        if (success && OnAddFrame != null)
                        {
                            // The event reports the count after the increment, so the first frame
                            // added reports 1.
                            OnAddFrame(success, FrameCount);
                        }
                    }
                }
                skipNextFrame = false;
            }

            return success;
        }

        /// <summary>
        /// Closes the AVI file and releases all resources.
        /// </summary>
        /// <returns>true if the file was successfully created, false otherwise.</returns>
        public bool CloseAvi()
        {
            bool success = false;
            // This stops TryAddFrame before any handles are released.
            addFrame = false;

            if (imageDC != IntPtr.Zero)
            {
                UnsafeNativeMethods.DeleteDC(imageDC);
                UnsafeNativeMethods.DeleteObject(compatibleBitmap);
                imageDC = IntPtr.Zero;
            }

            if (aviFile != IntPtr.Zero)
            {
                try
                {
                    // The compressed stream wraps aviStream, so it is released first, then
                    // aviStream, then the file.
                    if (compressedStream != IntPtr.Zero)
                    {
                        UnsafeNativeMethods.AVIStreamRelease(compressedStream);
                        compressedStream = IntPtr.Zero;
                    }

                    if (aviStream != IntPtr.Zero)
                    {
                        UnsafeNativeMethods.AVIStreamRelease(aviStream);
                        aviStream = IntPtr.Zero;
                    }

                    UnsafeNativeMethods.AVIFileRelease(aviFile);
                    UnsafeNativeMethods.AVIFileExit();

                    success = true;
                }
                catch(Exception e)
                {
                    Trace.WriteLine(e.Message);
                }

                aviFile = IntPtr.Zero;
            }

            return success;
        }

        /// <summary>
        /// Creates a new stream for the AVI file.  Utility method that should not be used by other classes.
        /// </summary>
        /// <param name="fccHandler">The identification of the handler to use</param>
        /// <param name="options">The pointer to the AVICOMPRESSOPTIONS structure</param>
        /// <returns>true is the stream was created, false otherwise.</returns>
        bool OpenStream(int fccHandler, IntPtr options)
        {
            IntPtr pAviStreamInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnsafeNativeMethods.AVISTREAMINFO)));
            // The structure is read back from uninitialised memory and then overwritten field by
            // field. Every field that matters is set below.
            UnsafeNativeMethods.AVISTREAMINFO aviStreamInfo = (UnsafeNativeMethods.AVISTREAMINFO)Marshal.PtrToStructure(pAviStreamInfo, typeof(UnsafeNativeMethods.AVISTREAMINFO));
            aviStreamInfo.fccType = FourCC.VIDS;
            aviStreamInfo.fccHandler = fccHandler;
            aviStreamInfo.dwFlags = 0;
            aviStreamInfo.dwCaps = 0;
            aviStreamInfo.wPriority = 0;
            aviStreamInfo.wLanguage = 0;
            // The rate is dwRate divided by dwScale, so a scale of 1 gives frameRate frames per
            // second.
            aviStreamInfo.dwScale = 1;
            aviStreamInfo.dwRate = frameRate;
            aviStreamInfo.dwStart = 0;
            aviStreamInfo.dwLength = 0;
            aviStreamInfo.dwInitialFrames = 0;
            aviStreamInfo.dwSuggestedBufferSize = frameSize;
            aviStreamInfo.dwQuality = -1;
            aviStreamInfo.dwSampleSize = 0;

            aviStreamInfo.rcFrame.top = 0;
            aviStreamInfo.rcFrame.left = 0;
            aviStreamInfo.rcFrame.bottom = frameHeight;
            aviStreamInfo.rcFrame.right = frameWidth;

            aviStreamInfo.dwEditCount = 0;
            aviStreamInfo.dwFormatChangeCount = 0;
            aviStreamInfo.szName[0] = 0;

            Marshal.StructureToPtr(aviStreamInfo, pAviStreamInfo, false);
            int hr = -1;
         
            try
            {
                hr = UnsafeNativeMethods.AVIFileCreateStream(aviFile, out aviStream, pAviStreamInfo);

                if (hr == 0)
                {
                    if (options == IntPtr.Zero)
                    {
                        stream = aviStream;
                    }
                    else
                    {
                        hr = UnsafeNativeMethods.AVIMakeCompressedStream(out compressedStream, aviStream, options, 0);

                        // If the compressor cannot be created, frames are written to the
                        // uncompressed stream instead.
                        if (hr == 0)
                            stream = compressedStream;
                        else
                            stream = aviStream;
                    }

                    if (stream != IntPtr.Zero)
                    {
                        UnsafeNativeMethods.BITMAPINFOHEADER bitmapinfoheader = new UnsafeNativeMethods.BITMAPINFOHEADER();
                        bitmapinfoheader.biSize = Marshal.SizeOf<UnsafeNativeMethods.BITMAPINFOHEADER>(bitmapinfoheader);
                        bitmapinfoheader.biWidth = frameWidth;
                        bitmapinfoheader.biHeight = frameHeight;
                        bitmapinfoheader.biPlanes = 1;
                        bitmapinfoheader.biBitCount = (short)frameBpp;
                        bitmapinfoheader.biSizeImage = frameSize;

                        // The format describes the uncompressed input frame. The compressed stream
                        // converts it through the codec.
                        hr = UnsafeNativeMethods.AVIStreamSetFormat(stream, 0, ref bitmapinfoheader, bitmapinfoheader.biSize);

                        if (hr == 0)
                            addFrame = true;
                        else
                        {
                            if (compressedStream != IntPtr.Zero)
                            {
                                UnsafeNativeMethods.AVIStreamRelease(compressedStream);
                                compressedStream = IntPtr.Zero;
                            }

                            if (aviStream != IntPtr.Zero)
                            {
                                UnsafeNativeMethods.AVIStreamRelease(aviStream);
                                aviStream = IntPtr.Zero;
                            }

                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            finally
            {
                Marshal.FreeHGlobal(pAviStreamInfo);
            }

            return hr == 0;
        }

        /// <summary>
        /// Add a frame of the scene editor itdle
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        bool AddFrameInternal(Bitmap bitmap)
        {
            int hr = -1;

            try
            {
                // GDI+ bitmaps are stored top-down while the AVI DIB format expects bottom-up
                // rows. Rotating 180 degrees and then flipping on X reverses the row order and
                // leaves each row's pixels in place.
                bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                // The lock uses frameRect, so the bitmap must be at least frameWidth by
                // frameHeight. GetSnapShot guarantees this by returning either the full-size image
                // or a resized frame.
                BitmapData bitmapData = bitmap.LockBits(frameRect, ImageLockMode.ReadOnly, bitmap.PixelFormat);

                // The frame index comes from frameCount, which only advances on a successful
                // write. A failed write therefore leaves no gap in the stream.
                hr = UnsafeNativeMethods.AVIStreamWrite(stream, frameCount, 1, bitmapData.Scan0, frameSize, 0, 0, 0);
                bitmap.UnlockBits(bitmapData);

                if (hr == 0)
                {
                    frameCount++;
                }
            }
            catch(Exception e)
            {
                // An exception here stops all further frames until the file is reopened.
                addFrame = false;
                Trace.WriteLine(e.Message);
            }

            return hr == 0;
        }

        /// <summary>
        /// Grab a snap shot of the image
        /// </summary>
        /// <param name="scene"></param>
        /// <returns></returns>
        private Bitmap GetSnapShot(Control scene)
        {
            Bitmap frame = null;

            try
            {
                Point origin;

                if (recordMode == Record.Screen)
                {
                    origin = new Point(0, 0);
                }
                else
                {
                    Control window = recordMode == Record.Application ? mainForm : scene;
                    UnsafeNativeMethods.RECT rect = new UnsafeNativeMethods.RECT();
                    UnsafeNativeMethods.GetWindowRect(window.Handle, ref rect);
                    origin = new Point(rect.left, rect.top);
                }

                IntPtr hdc = UnsafeNativeMethods.GetDC(IntPtr.Zero);

                // The memory DC and bitmap are made once at image size and reused for every frame.
                // They are freed only in CloseAvi.
                if (imageDC == IntPtr.Zero)
                {
                    imageDC = UnsafeNativeMethods.CreateCompatibleDC(hdc);
                    compatibleBitmap = UnsafeNativeMethods.CreateCompatibleBitmap(hdc, imageWidth, imageHeight);
                    UnsafeNativeMethods.SelectObject(imageDC, compatibleBitmap);
                }

                // The copy reads from the screen DC at the window's screen position, so
                // overlapping windows also appear in Scene and Application modes.
                UnsafeNativeMethods.BitBlt(imageDC, 0, 0, imageWidth, imageHeight, hdc, origin.X, origin.Y, UnsafeNativeMethods.TernaryRasterOperations.SRCCOPY);
                UnsafeNativeMethods.ReleaseDC(IntPtr.Zero, hdc);

                Bitmap image = Image.FromHbitmap(compatibleBitmap);

                if (JournalCursor2.IsVisible && drawCursor)
                {
                    using (Graphics graphics = Graphics.FromImage(image))
                    {
                        JournalCursor2.DrawCursor(graphics, new Point(-1, -1), false);
                    }
                }

                // When the format and size already match, the captured image is returned without
                // being copied.
                if (framePixelFormat == image.PixelFormat && frameWidth == imageWidth && frameHeight == imageHeight)
                {
                    frame = image;
                }
                else
                {
                    frame = new Bitmap(frameWidth, frameHeight, framePixelFormat);
                    frame.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                    using (Graphics graphics = Graphics.FromImage(frame))
                    {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // Scales the whole image into the frame and converts it to the frame's
                        // pixel format at the same time.
                        graphics.DrawImage(image, frameRect, imageRect, GraphicsUnit.Pixel);
                    }

                    image.Dispose();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            return frame;
        }

        /// <summary>
        /// Determines if the AVI file has been opened.
        /// </summary>
        public bool IsOpen
        {
            get { return aviFile != IntPtr.Zero; }
        }

        /// <summary>
        /// Gets the number of frames written to the AVI file
        /// </summary>
        public int FrameCount
        {
            get { return frameCount; }
        }

    }

}
