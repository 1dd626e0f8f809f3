/*
 * Builds a small form whose panel fills it, records that panel, the whole form or the screen into
 * an AVI file while the panel shows four colours, and then prints the frame count. Options
 * starting with /tscckey: are dropped before the positional arguments are read, so the file is
 * always the first remaining argument and the mode the second. Exit code 2 means no file was
 * given, 1 means the file could not be opened, and 0 means the recording finished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OblaLio.Avi;

namespace Example
{
    /// <summary>
    /// Records a panel, the whole form or the screen while the panel changes colour:
    /// Example.exe file.avi [Scene|Application|Screen] [/tscckey:N]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The library reads /tscckey:N from the command line itself.
            List<String> arguments = args.Where(argument => !argument.StartsWith("/tscckey:", StringComparison.OrdinalIgnoreCase)).ToList();

            // With only /tscckey: options or no arguments at all, there is no file name to record
            // to.
            if (arguments.Count == 0)
            {
                Console.Error.WriteLine("usage: Example.exe file.avi [Scene|Application|Screen] [/tscckey:N]");
                return 2;
            }

            // The mode name is matched ignoring case, and Scene is the default; an unknown name
            // makes Enum.Parse throw instead of returning an exit code.
            Record mode = arguments.Count > 1 ? (Record)Enum.Parse(typeof(Record), arguments[1], true) : Record.Scene;
            Form form = new Form() { Text = "OblaLio.Avi example", ClientSize = new Size(320, 240) };
            Panel panel = new Panel() { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            // The form is shown and its pending messages handled before Initialize and OpenAvi, so
            // it is on screen with a real size.
            form.Show();
            Application.DoEvents();

            AviController controller = new AviController();
            controller.Initialize(form);

            foreach (KeyValuePair<int, String> codec in controller.GetInstalledVideoCodecs())
            {
                // The key's four bytes, low byte first, become the handler's characters, e.g. key
                // 0x44434241 prints "ABCD"; the value's newline separates name and description.
                String handler = new String(BitConverter.GetBytes(codec.Key).Select(b => (char)b).ToArray());
                Console.WriteLine("{0}: {1}", handler, codec.Value.Replace("\n", " - "));
            }

            if (!controller.OpenAvi(arguments[0], false, mode, panel, 10, 24))
            {
                Console.Error.WriteLine("cannot open {0}", arguments[0]);
                return 1;
            }

            foreach (Color colour in new Color[] { Color.Red, Color.Green, Color.Blue, Color.Yellow })
            {
                panel.BackColor = colour;
                // Refresh paints the new colour right away, so TryAddFrame captures it and not the
                // previous colour.
                panel.Refresh();
                Application.DoEvents();
                controller.TryAddFrame(panel);
            }

            controller.CloseAvi();
            Console.WriteLine("{0} frames", controller.FrameCount);
            form.Close();
            return 0;
        }
    }
}
