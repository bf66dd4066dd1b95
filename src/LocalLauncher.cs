using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class LocalLauncher {
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Archivo");

    [STAThread]
    private static void Main() {
        using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "ISIA.Archivo.Abrir", out bool created)) {
            // A second start only wakes the running window, which polls the handle.
            if (!created) {
                signal.Set();
                return;
            }
            // The PHP bundled beside the program is preferred; without one, the PATH's is used.
            string php = Path.Combine(Root, "php", "php.exe");
            var window = new HostWindow(new LocalServer(File.Exists(php) ? php : "php", Path.Combine(Root, "app")), signal);
            Application.EnableVisualStyles();
            Application.Run(window);
            window.PendingUpdate?.Apply();
        }
    }
}
