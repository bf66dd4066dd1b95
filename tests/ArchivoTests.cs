/*
 * Runs HostWindow, LocalServer and PreparedUpdate end to end against a real PHP server. Each test
 * queues a window, acts on it through Invoke and the stub browser's scripts, and checks the page
 * text, the status label, the window state and files on disk. The test thread waits on the closed
 * event or polls with Until. Two tests use LocalServer or PreparedUpdate alone, with no window.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Each window runs with Application.Run as Main runs it; the tests act on it through Invoke, and as
// its page through the browser's scripts. Mono posts every continuation to the thread that made
// the first control, so all windows run on one thread, one after another.
public sealed class ArchivoTests {
    private static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();
    /// <summary>
    /// Being static, the queue and its thread outlive each test object, which xUnit creates anew
    /// for every test.
    /// </summary>
    static ArchivoTests() { new Thread(() => { foreach (var run in windows.GetConsumingEnumerable()) run(); }) { IsBackground = true }.Start(); }
    /// <summary>
    /// Each test starts with a fresh server and secret; tests that need another setup replace it
    /// before Open or Start.
    /// </summary>
    private LocalServer server = new LocalServer("php", Path.Combine(LocalLauncher.Root, "app"));
    private readonly EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset);
    private readonly ManualResetEvent closed = new ManualResetEvent(false);
    private HostWindow window;

    /// <summary>
    /// Polls every 100 ms and fails the test after 300 tries, about 30 s.
    /// </summary>
    private static void Until(Func<bool> condition) {
        for (int i = 0; !condition(); i++) {
            Assert.True(i < 300);
            Thread.Sleep(100);
        }
    }
    private T On<T>(Func<T> action) { return (T)window.Invoke(action); }
    private WebView2 View() { return window.Controls.OfType<WebView2>().Single(); }
    private string Page() { return On(() => View().Controls[0].Text); }
    private string Status() { return On(() => window.Controls.OfType<Label>().Single().Text); }
    private void Run(string script) { On(() => View().CoreWebView2.ExecuteScriptAsync(script)); }
    private void Navigate(string uri) { On(() => { View().CoreWebView2.Navigate(uri); return 0; }); }
    private string Source() { return On(() => View().CoreWebView2.Source); }
    /// <summary>
    /// The window is assigned on the UI thread, so Until first checks it for null and for a created
    /// handle, since Invoke needs both.
    /// </summary>
    private void Open(Func<bool> shown) {
        windows.Add(() => { window = new HostWindow(server, signal); Application.Run(window); closed.Set(); });
        Until(() => window != null && window.IsHandleCreated && shown());
    }
    private void OpenStartPage() { Open(() => Page().Contains("app-navigation")); }
    private void CloseAsPage() {
        // The test expects the page message isia-close to close the window and stop the server.
        Run("chrome.webview.postMessage('isia-close')");
        Assert.True(closed.WaitOne(20000));
        Assert.False(server.Alive);
    }

    [Fact]
    public void StartShowsTheStartPageAndClosesWhenThePageAsks() {
        OpenStartPage();
        Assert.True(On(() => View().Visible && !window.Controls.OfType<Label>().Single().Visible));
        Assert.True(Directory.Exists(Path.Combine(LocalLauncher.Data, "browser")));
        // The page text must equal a direct download of inicio.php, which shows the start page is
        // that script.
        Assert.Equal(new WebClient { Proxy = null, Encoding = Encoding.UTF8 }.DownloadString(server.Url + "inicio.php"), Page());
        CloseAsPage();
    }

    [Fact]
    public void SecondStartBringsBackAMinimisedWindow() {
        OpenStartPage();
        On(() => window.WindowState = FormWindowState.Minimized);
        Until(() => On(() => window.WindowState) == FormWindowState.Minimized);
        // Setting the signal does what Main does when the program is started a second time.
        signal.Set();
        // Mono reads a maximised window as Normal on 64-bit machines.
        Until(() => On(() => window.WindowState) != FormWindowState.Minimized);
        CloseAsPage();
    }

    [Fact]
    public void EndedServiceIsReported() {
        OpenStartPage();
        Process.Start("pkill", "-f " + new Uri(server.Url).Authority).WaitForExit();
        Until(() => Status().StartsWith("El servicio local se detuvo"));
        CloseAsPage();
    }

    [Fact]
    public void FailedStartIsShownAndTheWindowStillCloses() {
        // The executable does not exist, so Start fails; the window must still show the error and
        // close.
        server = new LocalServer("/no/existe/php", LocalLauncher.Root);
        Open(() => Status().StartsWith("No se pudo abrir ISIA."));
        On(() => { window.Close(); return 0; });
        Assert.True(closed.WaitOne(20000));
    }

    [Fact]
    public void OnlyPagesOfTheServiceOpenInTheWindow() {
        OpenStartPage();
        Run("window.open('" + server.Url + "otra.php')");
        Until(() => Source() == server.Url + "otra.php");
        Run("window.open('ftp://archivo.invalid/otra.php')");
        Navigate("file:///etc/hostname");
        // The ftp window request and the file navigation are both expected to be refused, so
        // Source stays on otra.php.
        Assert.Equal(server.Url + "otra.php", Source());
        CloseAsPage();
    }

    [Fact]
    public void UpdateFromTheStartPageIsAppliedAfterClosing() {
        string package = Path.Combine(LocalLauncher.Data, "actualizaciones", "prueba.zip"), file = Path.Combine(LocalLauncher.Root, "actualizado", "prueba.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(package));
        using (var zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("actualizado/prueba.txt").Open())) writer.Write("nuevo");
        OpenStartPage();
        // The start page is expected to offer isia-update:prueba.zip followed by a mac; the regex
        // takes it and wraps it in a postMessage call.
        string post = "chrome.webview.postMessage('" + Regex.Match(Page(), @"isia-update:prueba\.zip:\w+").Value + "')";
        // From another page of the service the same request is ignored.
        Navigate(server.Url + "otra.php");
        Run(post);
        // Half a second without a close and with no PendingUpdate shows the request from otra.php
        // was ignored.
        Thread.Sleep(500);
        Assert.False(closed.WaitOne(0));
        Assert.Null(On(() => window.PendingUpdate));
        Navigate(server.Url + "inicio.php");
        Run(post);
        Assert.True(closed.WaitOne(20000));
        // Called here because Main calls Apply only after Application.Run returns.
        window.PendingUpdate.Apply();
        Assert.Equal("nuevo", File.ReadAllText(file));
        Assert.False(File.Exists(package));
        File.Delete(file);
    }

    [Fact]
    public void VerifyRefusesWhatThePageDidNotOffer() {
        string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), package = Path.Combine(data, "actualizaciones", "a.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(package));
        using (ZipFile.Open(package, ZipArchiveMode.Create)) { }
        string mac = BitConverter.ToString(new HMACSHA256(Encoding.UTF8.GetBytes("clave")).ComputeHash(File.ReadAllBytes(package))).Replace("-", "").ToLowerInvariant();
        // A mac that does not match, a name with a folder part and a name with no file behind it
        // must each throw.
        foreach (string request in new[] { "a.zip:" + new string('0', 64), "../actualizaciones/a.zip:" + mac, "b.zip:" + mac }) {
            Assert.Throws<InvalidOperationException>(() => PreparedUpdate.Verify(data, data, request, "clave"));
        }
    }

    [Fact]
    public void StopWaitsForTheRunningOperation() {
        string app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The script sleeps 13 s, longer than the 10 s Stop waits for an answer, so the first Stop
        // finds the server busy.
        File.WriteAllText(Path.Combine(app, "lenta.php"), "<?php sleep(13);");
        server = new LocalServer("php", app);
        server.Start();
        var slow = new WebClient { Proxy = null }.DownloadStringTaskAsync(server.Url + "lenta.php");
        Thread.Sleep(1000);
        Assert.False(server.Stop());
        slow.Wait();
        // Once the slow request ends the server answers again, and Stop kills it.
        Assert.True(server.Stop());
        Assert.False(server.Alive);
    }
}
