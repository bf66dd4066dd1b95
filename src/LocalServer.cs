/*
 * Runs PHP's built-in web server on a free loopback port for one app folder and reports whether it
 * is running and idle. Start chooses the port, passes the data folder and a random update secret
 * to PHP through its environment, and polls until the server answers. Stop kills the process only
 * after the server answers, and Alive reads the process state.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

internal sealed class LocalServer {
    private readonly string php;
    private readonly string app;
    private Process process;

    internal string Url { get; private set; }
    internal string UpdateSecret { get; }
    internal bool Alive => process != null && !process.HasExited;

    internal LocalServer(string php, string app) {
        this.php = php;
        this.app = app;
        var secret = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
        // 32 random bytes give 64 uppercase hex characters, because BitConverter's dashes are
        // removed; the same text reaches PHP as APP_UPDATE_SECRET.
        UpdateSecret = BitConverter.ToString(secret).Replace("-", "");
    }

    internal void Start() {
        // Binding port 0 makes the system choose a free loopback port; it is read and released so
        // PHP can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        var info = new ProcessStartInfo(php, "-S 127.0.0.1:" + port + " -t \"" + app + "\"") { UseShellExecute = false, CreateNoWindow = true };
        info.EnvironmentVariables["APP_DATA"] = LocalLauncher.Data;
        info.EnvironmentVariables["APP_UPDATE_SECRET"] = UpdateSecret;
        process = Process.Start(info);
        // Polls every 100 ms with a 1 s request timeout, and gives up with an exception when PHP
        // exits or after about 10 s.
        for (var clock = Stopwatch.StartNew(); !Answers(1000); Thread.Sleep(100)) {
            if (process.HasExited) throw new InvalidOperationException("El servicio local terminó al iniciarse.");
            if (clock.Elapsed.TotalSeconds > 10) throw new TimeoutException("El servicio local no respondió a tiempo.");
        }
    }

    internal bool Stop() {
        if (!Alive) return true;
        // PHP's server answers one request at a time, so no answer within the wait means an
        // operation is still running.
        if (!Answers(10000)) return false;
        process.Kill();
        // Waiting for the exit makes Alive false by the time Stop returns true.
        process.WaitForExit();
        return true;
    }

    private bool Answers(int timeout) {
        var request = (HttpWebRequest)WebRequest.Create(Url);
        request.Proxy = null;
        request.Timeout = timeout;
        try {
            request.GetResponse().Close();
        } catch (WebException ex) {
            // A response, even an error status such as 404, proves the server is serving; only a
            // timeout or refused connection counts as no answer.
            if (ex.Response == null) return false;
            ex.Response.Close();
        }
        return true;
    }
}
