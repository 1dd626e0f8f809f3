/*
 * Exercises AviController against a real form that runs its own message loop on a second thread,
 * recording short AVI files to a temporary path and checking header fields read straight from the
 * file's bytes. The Ui fixture is created once and shared by every test in the class, so its
 * controller is initialized once and reused. xUnit makes a new class instance for each test, which
 * gives each test its own file name, deleted again in Dispose. Work that touches the form or the
 * controller goes through Ui.Run, so it runs on the form's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OblaLio.Avi;
using OblaLio.Journal;
using Xunit;

namespace OblaLio.Avi.Tests
{
    /// <summary>
    /// What AviController does, run on one form: Initialize's static part runs once a process.
    /// </summary>
    public class AviControllerTests : IClassFixture<AviControllerTests.Ui>, IDisposable
    {
        /// <summary>
        /// A shown form on its own message loop: a blue scene panel whose bottom half is red.
        /// </summary>
        public class Ui : IDisposable
        {
            public Form Form;
            public Panel Scene;
            /// <summary>
            /// Created on the test thread but only initialized and used on the form's thread.
            /// </summary>
            public AviController Controller = new AviController();

            /// <summary>
            /// Builds the form on its own thread and blocks until the Shown handler has painted the
            /// form and initialized the controller, failing after 60 seconds.
            /// </summary>
            public Ui()
            {
                ManualResetEvent shown = new ManualResetEvent(false);
                Thread thread = new Thread(() =>
                {
                    Form = new Form() { ClientSize = new Size(300, 200), StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
                    Scene = new Panel() { Bounds = new Rectangle(10, 10, 200, 120), BackColor = Color.Blue };
                    // The child is docked to the bottom 60 of the scene's 120 rows, so the lower
                    // half is red and the upper half stays blue.
                    Scene.Controls.Add(new Panel() { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.Red });
                    Form.Controls.Add(Scene);
                    Form.Shown += (sender, e) =>
                    {
                        Form.Refresh();
                        Application.DoEvents();
                        // Initialize runs only after the form has painted, so its first capture
                        // already sees the finished form.
                        Controller.Initialize(Form);
                        shown.Set();
                    };
                    Application.Run(Form);
                });
                thread.Start();

                if (!shown.WaitOne(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("The form was not shown.");
                }
            }

            /// <summary>
            /// Invoke blocks until the job has run on the form's thread; an exception thrown there,
            /// including a failed Assert, comes back to the caller.
            /// </summary>
            public T Run<T>(Func<T> job)
            {
                return (T)Form.Invoke(job);
            }

            public void Dispose()
            {
                // Closing on the form's thread ends Application.Run, which lets the fixture's
                // thread finish.
                Form.Invoke(new Action(Form.Close));
            }
        }

        readonly Ui ui;
        readonly AviController controller;
        readonly String file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");

        public AviControllerTests(Ui ui)
        {
            this.ui = ui;
            controller = ui.Controller;
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Reads a 32 bit field of the file's first chunk with the given id.
        /// </summary>
        static int Field(byte[] avi, String chunk, int offset)
        {
            // ISO-8859-1 maps each byte to one character, so the text index equals the byte index;
            // +8 skips the chunk's id and its size, making offset relative to the chunk's data.
            return BitConverter.ToInt32(avi, Encoding.GetEncoding("iso-8859-1").GetString(avi).IndexOf(chunk, StringComparison.Ordinal) + 8 + offset);
        }

        /// <summary>
        /// Opens the file with the given call and records frames on the form's thread, then closes it and returns its bytes.
        /// </summary>
        byte[] RecordFrames(Func<bool> open, int frames)
        {
            // CloseAvi's result is returned but not checked; the file is read only after the
            // recording is closed.
            ui.Run(() =>
            {
                Assert.True(open());
                for (int i = 0; i < frames; i++)
                {
                    Assert.True(controller.TryAddFrame(ui.Scene));
                }
                return controller.CloseAvi();
            });
            return File.ReadAllBytes(file);
        }

        [Fact]
        public void RecordsAControlScaledAndReportsEachFrame()
        {
            List<String> reported = new List<String>();
            // OnAddFrame is static, so it is reset in finally to keep the other tests from
            // reporting into this list.
            AviController.OnAddFrame = (success, count) => reported.Add(success + " " + count);
            byte[] avi;

            try
            {
                avi = RecordFrames(() => controller.OpenAvi(file, false, Record.Scene, ui.Scene, 10, 0.5d, 24, 0, IntPtr.Zero), 3);
            }
            finally
            {
                AviController.OnAddFrame = null;
            }

            Assert.Equal(new[] { "True 1", "True 2", "True 3" }, reported);
            Assert.Equal(3, controller.FrameCount);
            // At scale 0.5 the 200 by 120 scene becomes 100 by 60; avih offsets 16, 32 and 36 are
            // total frames, width and height.
            Assert.Equal(new[] { 3, 100, 60 }, new[] { Field(avi, "avih", 16), Field(avi, "avih", 32), Field(avi, "avih", 36) });
            Assert.Equal(3, Field(avi, "strh", 32));
            // In strf, the 32-bit field at offset 12 holds biPlanes in its low word and biBitCount
            // in its high word, so shifting by 16 gives 24.
            Assert.Equal(new[] { 100, 60, 24 }, new[] { Field(avi, "strf", 4), Field(avi, "strf", 8), Field(avi, "strf", 12) >> 16 });

            // The first stored row is the control's bottom row: red, stored as blue, green, red.
            Assert.Equal(0xFF0000, Field(avi, "00db", 50 * 3) & 0xFFFFFF);
        }

        [Fact]
        public void TsccOpenWithoutTheCompressorWritesUncompressedFrames()
        {
            byte[] avi = RecordFrames(() => controller.OpenAvi(file, false, Record.Scene, ui.Scene, 10, 32), 2);

            // biCompression 0 means uncompressed RGB frames even though 32 bits were asked for.
            Assert.Equal(new[] { 32, 0 }, new[] { Field(avi, "strf", 12) >> 16, Field(avi, "strf", 16) });
            Assert.Equal(2, Field(avi, "strh", 32));
            // Offset -4 reads the frame chunk's size: the full 200 by 120 scene at 4 bytes a
            // pixel, so 96000, with no scaling.
            Assert.Equal(200 * 4 * 120, Field(avi, "00db", -4));
        }

        [Fact]
        public void ScreenModeRecordsTheWholeScreen()
        {
            byte[] avi = RecordFrames(() => controller.OpenAvi(file, false, Record.Screen, null, 10, 32), 1);

            // With no control given, Screen mode is expected to record the primary screen at full
            // size.
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, new Size(Field(avi, "avih", 32), Field(avi, "avih", 36)));
        }

        [Fact]
        public void ApplicationModeRecordsTheMainFormFromASecondController()
        {
            Size size = ui.Run(() =>
            {
                AviController second = new AviController();
                second.Initialize(ui.Form);
                Assert.True(second.OpenAvi(file, false, Record.Application, null, 10, 1.0d, 32, 0, IntPtr.Zero));
                Assert.True(second.TryAddFrame(null));
                second.CloseAvi();
                return ui.Form.Size;
            });
            byte[] avi = File.ReadAllBytes(file);

            // The expected size is the form's outer Size, borders included, not its ClientSize.
            Assert.Equal(size, new Size(Field(avi, "avih", 32), Field(avi, "avih", 36)));
        }

        [Fact]
        public void SkipNextFrameDropsOneFrameUnlessIgnored()
        {
            int[] counts = ui.Run(() =>
            {
                controller.OpenAvi(file, false, Record.Scene, ui.Scene, 10, 32);
                bool first = controller.TryAddFrame(ui.Scene);
                controller.SkipNextFrame = true;
                bool skipped = controller.TryAddFrame(ui.Scene);
                bool next = controller.TryAddFrame(ui.Scene);
                int kept = controller.FrameCount;
                controller.CloseAvi();

                controller.OpenAvi(file, true, Record.Scene, ui.Scene, 10, 32);
                controller.SkipNextFrame = true;
                controller.TryAddFrame(ui.Scene);
                int ignored = controller.FrameCount;
                controller.CloseAvi();
                return new[] { first ? 1 : 0, skipped ? 1 : 0, next ? 1 : 0, kept, ignored };
            });

            // The flagged call returns false and adds nothing, and the next one is kept, giving 2
            // frames; opened with true as its second argument, the flag is ignored and the frame
            // counts.
            Assert.Equal(new[] { 1, 0, 1, 2, 1 }, counts);
        }

        [Fact]
        public void InstalledCodecsAreKeyedByHandlerWithoutDuplicatesOrMrle()
        {
            String drivers = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // Each line is a handler, a name and a description separated by tabs; ABCD appears
            // twice and MRLE once.
            File.WriteAllText(drivers, "vidc.ABCD\tFirst\tThe first codec\nvidc.MRLE\tRle\tRun length\nvidc.ABCD\tAgain\tThe same handler\nvidc.WXYZ\tOther\tAnother codec\n");
            Environment.SetEnvironmentVariable("VIDC_DRIVERS", drivers);

            try
            {
                Dictionary<int, String> codecs = controller.GetInstalledVideoCodecs();

                // The expected result keeps only the first ABCD line, leaves out MRLE, and keys
                // each handler by its ASCII bytes read as a little-endian int.
                Assert.Equal(new Dictionary<int, String>()
                {
                    { BitConverter.ToInt32(Encoding.ASCII.GetBytes("ABCD"), 0), "First\nThe first codec" },
                    { BitConverter.ToInt32(Encoding.ASCII.GetBytes("WXYZ"), 0), "Other\nAnother codec" }
                }, codecs);
            }
            finally
            {
                // Cleared so that later tests see the real installed codecs.
                Environment.SetEnvironmentVariable("VIDC_DRIVERS", null);
                File.Delete(drivers);
            }
        }

        [Fact]
        public void CloseAviEndsTheRecordingOnce()
        {
            AviController unopened = new AviController();
            Assert.False(unopened.IsOpen);
            Assert.False(unopened.TryAddFrame(ui.Scene));
            Assert.False(unopened.CloseAvi());

            bool[] results = ui.Run(() =>
            {
                controller.OpenAvi(file, false, Record.Scene, ui.Scene, 10, 32);
                bool open = controller.IsOpen;
                bool closed = controller.CloseAvi();
                return new[] { open, closed, controller.IsOpen, controller.CloseAvi(), controller.TryAddFrame(ui.Scene),
                    controller.OpenAvi(file, false, Record.Scene, ui.Scene, 10, 32) && controller.CloseAvi(),
                    controller.OpenAvi(Path.Combine(file + ".missing", "demo.avi"), false, Record.Scene, ui.Scene, 10, 32), controller.IsOpen };
            });

            // Only the first close succeeds, a closed controller adds no frame, and a path inside
            // a missing folder fails without leaving the controller open.
            Assert.Equal(new[] { true, true, false, false, false, true, false, false }, results);
        }

        [Fact]
        public void FrameScaleTakesOnlyValuesAboveZeroUpToOne()
        {
            AviController scaled = new AviController();
            scaled.FrameScale = 0.5d;

            // Zero, negative and above-one values are each expected to leave the earlier 0.5 in
            // place.
            foreach (double value in new[] { 0d, -0.5d, 1.5d })
            {
                scaled.FrameScale = value;
                Assert.Equal(0.5d, scaled.FrameScale);
            }

            scaled.FrameScale = 1d;
            Assert.Equal(1d, scaled.FrameScale);
        }

        [Fact]
        public void CursorIsDrawnOnlyOnOlderWindowsBuilds()
        {
            // Builds below 6.0.5243 count as older; only there is the arrow expected in the
            // capture.
            bool older = Environment.OSVersion.Version.CompareTo(new Version(6, 0, 5243)) < 0;
            Point inside = ui.Run(() => ui.Scene.PointToScreen(new Point(20, 10)));
            JournalCursor2.IsVisible = true;
            Cursor.Position = inside;
            byte[] avi;

            try
            {
                avi = RecordFrames(() => controller.OpenAvi(file, false, Record.Screen, null, 10, 32), 1);
            }
            finally
            {
                JournalCursor2.IsVisible = false;
            }

            // A point inside the arrow, below its hot spot; rows are stored bottom-up.
            int width = Field(avi, "avih", 32);
            // For a screen 1080 rows high and a point at y 100, the stored row is 1080 - 1 - 108 =
            // 971; 2 to the right and 8 down lies inside the arrow.
            int row = Field(avi, "avih", 36) - 1 - (inside.Y + 8);
            int pixel = Field(avi, "00db", (row * width + inside.X + 2) * 4) & 0xFFFFFF;
            // A white fill means the arrow was drawn; otherwise the blue scene shows through, with
            // blue in the low byte.
            Assert.Equal(older ? 0xFFFFFF : 0x0000FF, pixel);
        }
    }
}
