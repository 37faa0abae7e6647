// Stand-in for the Desktop Notes application, which is not in this repository: only what the
// installer calls of it, a tray icon with an Exit item and the --verify-tray-icon check.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        using (Icon icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StickyNote.ico")))
        using (NotifyIcon tray = new NotifyIcon { Icon = icon, Text = "Desktop Notes" })
        {
            // --verify-tray-icon PATH writes the loaded tray icon as a PNG and exits.
            if (args.Length == 2 && args[0] == "--verify-tray-icon")
            {
                using (Bitmap bitmap = tray.Icon.ToBitmap()) bitmap.Save(args[1], ImageFormat.Png);
                return 0;
            }
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Exit", null, delegate { Application.Exit(); });
            tray.Visible = true;
            Application.Run();
            tray.Visible = false;
        }
        return 0;
    }
}
