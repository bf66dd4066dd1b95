/*
 * Hosts the local web app inside a WebView2 window and coordinates the local server's start and
 * stop around it. When the window is first shown, the server starts on a worker thread, the
 * browser is set up, and the view is pointed at the server's start page. Close requests from the
 * page, the title bar or an update message all go through RequestClose: the page is asked to
 * confirm, its reply arrives as a web message, and only then does FinishClose stop the server and
 * close the form. The ready, starting, stopping and closed flags keep these asynchronous paths
 * from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class HostWindow : Form {
    private readonly LocalServer server;
    private readonly EventWaitHandle signal;
    private readonly WebView2 view;
    private readonly Label status;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// ready becomes true once the view has been pointed at the server, and false again if the
    /// server is found dead; starting stays true until the Shown handler finishes, whether it
    /// succeeded or not.
    /// </summary>
    private bool ready;
    private bool starting = true;
    private bool stopping;
    private bool closed;

    /// <summary>
    /// Set only after PreparedUpdate.Verify succeeds, and cleared whenever a close is cancelled or
    /// fails, so a non-null value means a confirmed close should apply this update.
    /// </summary>
    internal PreparedUpdate PendingUpdate { get; private set; }

    internal HostWindow(LocalServer server, EventWaitHandle signal) {
        this.server = server;
        this.signal = signal;
        Text = "ISIA · Archivo parroquial";
        Size = new System.Drawing.Size(1280, 850);
        MinimumSize = new System.Drawing.Size(900, 650);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MaximizeBox = true;
        MinimizeBox = true;
        Icon = new System.Drawing.Icon(Path.Combine(LocalLauncher.Root, "ISIA.ico"));
        view = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        status = new Label {
            Dock = DockStyle.Fill,
            Text = "Preparando ISIA…",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Segoe UI", 14),
            BackColor = System.Drawing.Color.White
        };
        Controls.Add(view);
        Controls.Add(status);
        timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, __) => {
            // WaitOne(0) polls the handle without blocking the UI thread; a set signal brings the
            // window back to the front and restores it if it was minimized.
            if (signal.WaitOne(0)) {
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
                Activate();
            }
            // Checking ready first means the warning is shown once and only after startup has
            // succeeded.
            if (ready && !server.Alive) {
                ready = false;
                status.Text = "El servicio local se detuvo. Cierra ISIA y vuelve a abrirlo. Tus registros guardados se conservan.";
                status.Visible = true;
                status.BringToFront();
            }
        };
        Shown += async (_, __) => {
            try {
                // server.Start may block, so it runs off the UI thread; the browser is created
                // only after it returns.
                await Task.Run(Start);
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LocalLauncher.Data, "browser"), null);
                await view.EnsureCoreWebView2Async(env);
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.NavigationStarting += (sender, args) => {
                    // Anything outside the server's base URL, apart from about:blank, stays out of
                    // the view and goes to OpenExternal.
                    if (!args.Uri.StartsWith(server.Url, StringComparison.OrdinalIgnoreCase) && args.Uri != "about:blank") {
                        args.Cancel = true;
                        OpenExternal(args.Uri);
                    }
                };
                view.CoreWebView2.NewWindowRequested += (sender, args) => {
                    args.Handled = true;
                    if (args.Uri.StartsWith(server.Url, StringComparison.OrdinalIgnoreCase)) view.CoreWebView2.Navigate(args.Uri);
                    else OpenExternal(args.Uri);
                };
                view.CoreWebView2.WebMessageReceived += async (sender, args) => {
                    // Messages from pages outside the server's base URL are ignored.
                    if (!args.Source.StartsWith(server.Url, StringComparison.OrdinalIgnoreCase)) return;
                    string message = args.TryGetWebMessageAsString();
                    if (message == "isia-close") {
                        await RequestClose();
                    } else if (message == "isia-close-confirmed" && stopping) {
                        await FinishClose();
                    } else if (message == "isia-close-cancelled") {
                        PendingUpdate = null;
                        stopping = false;
                    } else if (message.StartsWith("isia-update:", StringComparison.Ordinal) && !starting && !stopping && !closed) {
                        string path = new Uri(args.Source).AbsolutePath;
                        if (path != "/inicio.php" && path != "/instalacion.php") return;
                        try {
                            PendingUpdate = PreparedUpdate.Verify(LocalLauncher.Root, LocalLauncher.Data, message.Substring(12), server.UpdateSecret);
                            await RequestClose();
                        } catch (Exception ex) {
                            PendingUpdate = null;
                            MessageBox.Show(ex.Message, "Actualización de ISIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                };
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>{if(window.top!==window||!location.href.startsWith('http://127.0.0.1:'))return;const nativeStyle=document.createElement('link');nativeStyle.rel='stylesheet';nativeStyle.href='/assets/brand/brand.css';document.head.append(nativeStyle);const nav=document.querySelector('.app-navigation nav');if(!nav||document.querySelector('.print-toolbar,.document-page,.proposal-sheet'))return;const button=document.createElement('button');button.type='button';button.className='btn btn-outline-secondary';button.textContent='Cerrar sistema';button.id='windows-close-system';button.addEventListener('click',()=>window.chrome.webview.postMessage('isia-close'));nav.append(button);});");
                view.Source = new Uri(server.Url + "inicio.php");
                ready = true;
                view.Visible = true;
                status.Visible = false;
                timer.Start();
            } catch (Exception ex) {
                status.Text = "No se pudo abrir ISIA.\n" + ex.Message + "\nEjecuta de nuevo el instalador para revisar sus componentes.";
            } finally {
                // Cleared even if startup failed, so the window can still be closed afterwards.
                starting = false;
            }
        };
        FormClosing += async (sender, args) => {
            if (closed) return;
            // The first close attempt is always cancelled and handed to RequestClose. FinishClose
            // sets closed before calling Close, which lets that second pass through.
            args.Cancel = true;
            if (starting || stopping) return;
            await RequestClose();
        };
        FormClosed += (_, __) => {
            timer.Dispose();
            view.Dispose();
        };
    }

    private void Start() { server.Start(); }
    private static void OpenExternal(string address) {
        // Only https and mailto addresses are handed to the shell; other schemes are dropped
        // silently.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "mailto")) {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
    }
    private async Task RequestClose() {
        if (starting || stopping || closed) return;
        stopping = true;
        try {
            // If the browser never became ready there is no page to ask, so shutdown goes ahead
            // directly.
            if (!ready) {
                await FinishClose();
                return;
            }
            // The page reports its decision by posting isia-close-confirmed or
            // isia-close-cancelled. A rejected promise also posts a cancel, and without the dialog
            // helper the close is accepted. The boolean tells the page whether an update is
            // pending.
            await view.CoreWebView2.ExecuteScriptAsync("(async()=>{let ok=window.IsiaDialogs?.requestApplicationClose?await IsiaDialogs.requestApplicationClose(" + (PendingUpdate != null ? "true" : "false") + "):window.IsiaDialogs?await IsiaDialogs.confirm('¿Deseas cerrar ISIA?',{title:'Cerrar sistema',accept:'Cerrar sistema'}):true;window.chrome.webview.postMessage(ok?'isia-close-confirmed':'isia-close-cancelled');})().catch(()=>window.chrome.webview.postMessage('isia-close-cancelled'));");
        } catch (Exception ex) {
            PendingUpdate = null;
            stopping = false;
            MessageBox.Show(ex.Message, "ISIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    private async Task FinishClose() {
        stopping = true;
        status.Text = "No apagues el equipo. Terminando la operación actual…";
        status.Visible = true;
        status.BringToFront();
        // server.Stop runs on a worker thread while the status label covers the view. A false
        // result means the server is still busy, so every flag goes back to its normal state and
        // the user can try again.
        bool stopped = await Task.Run(Stop);
        if (!stopped) {
            PendingUpdate = null;
            status.Visible = false;
            stopping = false;
            MessageBox.Show("Hay una operación que aún no termina. Espera y vuelve a intentar cerrar.", "ISIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Must be set before Close so the FormClosing handler allows the close.
        closed = true;
        Close();
    }
    private bool Stop() { return server.Stop(); }
}
