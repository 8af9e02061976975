using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    internal static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Mono has no user32 BeginPaint, which the WebView2 control paints with; unhandled, Mono
        // quits at the first paint, before the window can report the missing runtime.
        if (Type.GetType("Mono.Runtime") != null)
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { Console.Error.WriteLine(e.Exception.Message); };
        // The board data sits beside the form's WebView2 data folder (DralaVex/ui).
        using (BoardServer server = new BoardServer(Path.Combine(LocalAppData(), "DralaVex"))) {
            Application.Run(new BoardForm(server.Port));
        }
    }

    internal static string LocalAppData() {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    // Ends the message loop of Main, which then stops the server.
    internal static void RequestQuit() {
        Application.Exit();
    }
}
