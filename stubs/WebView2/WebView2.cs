// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), a renderer that Mono lacks.
// Only the members that the desktop program uses. It renders nothing: a navigation GETs the page
// with the environment's cookie jar, follows each redirect as a new navigation, and shows the
// page's text read-only with its links listed below it; double-clicking a link follows it.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2Environment
    {
        internal readonly CookieContainer Jar = new();
        /// <summary>
        /// Both folder arguments are ignored and every call gives a new environment with its own
        /// empty cookie jar, unlike WebView2, which uses them to choose the runtime and the user
        /// data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());
        public static string GetAvailableBrowserVersionString() => "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
    }

    public sealed class CoreWebView2Cookie(Cookie cookie)
    {
        internal Cookie Cookie => cookie;
        public bool IsHttpOnly { get => cookie.HttpOnly; set => cookie.HttpOnly = value; }
        /// <summary>
        /// Kept only on this object and never set on the cookie, while WebView2 sends the cookie
        /// with this SameSite value.
        /// </summary>
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
    }

    public sealed class CoreWebView2CookieManager(CookieContainer jar)
    {
        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(new Cookie(name, value, path, domain));
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => jar.Add(cookie.Cookie);
    }

    /// <summary>
    /// No setting here is ever read, so changing one has no effect; WebView2 applies them to the
    /// browser.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        internal readonly TaskCompletionSource<bool> Done = new();
        public void Complete() => Done.TrySetResult(true);
        public void Dispose() => Complete();
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool success) : EventArgs
    {
        public bool IsSuccess => success;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        public string Uri => uri;
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new();
    }

    public sealed class CoreWebView2DownloadStartingEventArgs(string path) : EventArgs
    {
        public string ResultFilePath { get; set; } = path;
        /// <summary>
        /// Never read in this stub; in WebView2 setting it hides the default download UI.
        /// </summary>
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2
    {
        readonly CoreWebView2Environment environment;
        readonly TextBox page;
        readonly ListBox links;
        internal CoreWebView2(CoreWebView2Environment environment, TextBox page, ListBox links)
        {
            this.environment = environment;
            this.page = page;
            this.links = links;
            CookieManager = new(environment.Jar);
            links.DoubleClick += async (_, _) =>
            {
                if (links.SelectedItem is not Link link) return;
                if (!link.Blank) { Navigate(link.Uri); return; }
                var request = new CoreWebView2NewWindowRequestedEventArgs(link.Uri);
                NewWindowRequested?.Invoke(this, request);
                if (request.Deferral is { } deferral) await deferral.Done.Task;
                request.NewWindow?.Navigate(link.Uri);
            };
        }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning disable CS0067 // a page of this stand-in never asks for a permission
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { NavigationCompleted?.Invoke(this, new(false)); return; }
            var request = WebRequest.CreateHttp(uri);
            request.CookieContainer = environment.Jar;
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try { response = (HttpWebResponse)await request.GetResponseAsync(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse answer) { response = answer; }
            catch (WebException ex) { page.Text = ex.Message; NavigationCompleted?.Invoke(this, new(false)); return; }
            using (response)
            {
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers["Location"] is { } location)
                {
                    Navigate(new Uri(new Uri(uri), location).ToString());
                    return;
                }
                if (response.Headers["Content-Disposition"] is { } disposition && disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                {
                    var name = Regex.Match(disposition, "filename=\"?([^\";]+)").Groups[1].Value;
                    var download = new CoreWebView2DownloadStartingEventArgs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(name == "" ? "download" : name)));
                    DownloadStarting?.Invoke(this, download);
                    if (!download.Cancel)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(download.ResultFilePath)!);
                        using var file = File.Create(download.ResultFilePath);
                        await response.GetResponseStream().CopyToAsync(file);
                    }
                }
                else
                {
                    var html = await new StreamReader(response.GetResponseStream()).ReadToEndAsync();
                    var text = Regex.Replace(Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ");
                    page.Text = string.Join("\r\n", WebUtility.HtmlDecode(text).Split('\n').Select(line => line.Trim()).Where(line => line != ""));
                    links.Items.Clear();
                    foreach (Match a in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                        if (Regex.Match(a.Groups[1].Value, "href=\"([^\"]*)\"") is { Success: true } href)
                            links.Items.Add(new Link(new Uri(new Uri(uri), WebUtility.HtmlDecode(href.Groups[1].Value)).ToString(), WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]+>", "")).Trim(), a.Groups[1].Value.Contains("_blank")));
                }
                NavigationCompleted?.Invoke(this, new((int)response.StatusCode < 400));
            }
        }

        sealed record Link(string Uri, string Text, bool Blank)
        {
            public override string ToString() => (Blank ? "[yeni pencere] " : "") + Text + "  →  " + Uri;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new() { Name = "Page", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly ListBox links = new() { Name = "Links", Dock = DockStyle.Bottom, Height = 140 };
        public WebView2()
        {
            // Inside a Panel: Mono fills a plain Control's docked children in width only.
            var panel = new Panel { Dock = DockStyle.Fill };
            panel.Controls.Add(page);
            panel.Controls.Add(links);
            Controls.Add(panel);
        }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        /// <summary>
        /// Before EnsureCoreWebView2Async this only stores the value and navigates nowhere, unlike
        /// WebView2, which starts initialization and then navigates; the getter also keeps the set
        /// value instead of following later navigations.
        /// </summary>
        public Uri? Source { get; set { field = value; if (value != null) CoreWebView2?.Navigate(value.ToString()); } }
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
            CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), page, links);
    }
}
