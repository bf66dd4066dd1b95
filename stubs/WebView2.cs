// Stand-in for the WebView2 control, whose runtime cannot run off Windows: it shows a page's HTML
// as plain text and runs scripts in Jint, with no document model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
            // A null userDataFolder throws here, while the real CreateAsync accepts null and uses
            // a default folder; this stub ignores the other arguments.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }

    public sealed class CoreWebView2 {
        private readonly TextBox page;
        private readonly List<string> documentScripts = new List<string>();
        private readonly Engine engine = new Engine();

        internal CoreWebView2(TextBox p) {
            page = p;
            var ui = SynchronizationContext.Current;
            // Messages reach the host on the UI thread once the script has run, as a browser posts them.
            engine.SetValue("postMessage", new Action<string>(m => ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = m }), null)));
            engine.SetValue("open", new Action<string>(u => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = u })));
            engine.Execute("var window = this, chrome = { webview: { postMessage: postMessage } };");
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public async void Navigate(string uri) {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Source = uri;
            try {
                page.Text = await new WebClient { Proxy = null, Encoding = Encoding.UTF8 }.DownloadStringTaskAsync(uri);
            } catch (WebException ex) {
                page.Text = ex.Message;
            }
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            // The scripts are only stored and never run, unlike WebView2, which runs each one in
            // every new document.
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        /// <summary>
        /// Returns the Jint value's text rather than the JSON the real method returns, and one
        /// engine serves every page, so globals survive navigation.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult(engine.Evaluate(javaScript).ToString()); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { set { CoreWebView2.Navigate(value.AbsoluteUri); } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            CoreWebView2 = new CoreWebView2(page);
            return Task.CompletedTask;
        }
    }
}
