using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the program through its Main. Without a WebView2 runtime here, the window says so
// and asks the whole program to quit.
public sealed class StartTests {
    [Fact]
    public void OpensTheWindowAndQuitsWhenTheRuntimeIsMissing() {
        string data = Path.Combine(Path.GetTempPath(), "board-" + Guid.NewGuid().ToString("N"));
        // Mono's local application data folder follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        bool reported = false;
        Thread main = new Thread(() => {
            // Closes the message box as a user would; only RequestQuit then ends Main.
            System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
            user.Tick += delegate {
                if (Application.OpenForms.Count < 2) return;
                reported = Application.OpenForms[0] is BoardForm && Application.OpenForms[1].Modal;
                Application.OpenForms[1].Close();
            };
            Program.Main();
        });
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Assert.True(main.Join(60000), "the program did not quit");
        Assert.True(reported, "no message box over the board window");
        Assert.True(Directory.Exists(Path.Combine(data, "DralaVex")));
    }
}
