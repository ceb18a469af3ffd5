/*
 * Hosts an embedded WebView2 browser on the provider's unlimited-proxies page and, on a button
 * click, turns each proxy settings form whose proxyType is HTTP into SOCKS5 by running page
 * scripts and submitting the forms one at a time. Init creates the browser, subscribes two
 * handlers and opens the list page. After every completed navigation, FillLogin fills login fields
 * from a per-user encrypted file and injects listeners that post typed credentials back for
 * OnWebMessageReceived to store. RunSwitch works either on the current settings page or on each
 * detail page linked from the list page, calling SwitchOne up to 30 times per page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class LitportSwitchForm : Form
{
    private const string ProxiesUrl = "https://litport.net/users/proxies/unlimited";
    /// <summary>
    /// ExecuteScriptAsync returns this count as JSON text such as 0 or 3, so callers trim quotes
    /// and compare with "0".
    /// </summary>
    private const string SettingsFormCountScript = "document.querySelectorAll(\"form[action='/users/proxies/settings']\").length";

    private readonly WebView2 web;
    private readonly Label status;
    private readonly Button start;
    private readonly CheckBox remember;
    /// <summary>
    /// Set for the whole of RunSwitch, so a second click while a run awaits scripts or navigations
    /// returns at once.
    /// </summary>
    private bool busy;

    private static string CredFile
    {
        get
        {
            // The file holds two lines, each the Base64 of an encrypted blob: email first,
            // password second.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talronixDesktop", "litport.cred");
        }
    }

    /// <summary>
    /// Accepts only absolute URLs with the list page's scheme and port whose host equals that host
    /// or ends with a dot plus it, so a subdomain passes but a host that only ends in the same
    /// letters without the dot fails; it gates both credential injection and incoming messages.
    /// </summary>
    private static bool IsProviderPage(string url)
    {
        Uri home = new Uri(ProxiesUrl);
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
        if (!string.Equals(uri.Scheme, home.Scheme, StringComparison.OrdinalIgnoreCase) || uri.Port != home.Port) return false;
        return string.Equals(uri.Host, home.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + home.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or empty input yields an empty string; otherwise the UTF-8 bytes are encrypted with
    /// DPAPI for the current Windows user, so only that user can decrypt them.
    /// </summary>
    private static string Enc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Any failure, such as bad Base64 or a blob from another user, is swallowed and yields an
    /// empty string, so a damaged file gives blank fields instead of an exception.
    /// </summary>
    private static string Dec(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return "";
        }
    }

    private void SaveCred(string email, string pass)
    {
        // Nothing is written when the checkbox is off or either value is empty, so a half-typed
        // form never replaces a stored pair; I/O errors are ignored.
        if (!remember.Checked || email.Length == 0 || pass.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredFile));
            File.WriteAllText(CredFile, Enc(email) + "\n" + Enc(pass));
        }
        catch
        {
        }
    }

    private string[] LoadCred()
    {
        try
        {
            // Returns null when the file is missing, has fewer than two lines or cannot be read;
            // FillLogin then uses blank values.
            if (!File.Exists(CredFile)) return null;
            string[] lines = File.ReadAllLines(CredFile);
            if (lines.Length < 2) return null;
            return new string[] { Dec(lines[0]), Dec(lines[1]) };
        }
        catch
        {
            return null;
        }
    }

    public LitportSwitchForm()
    {
        web = new WebView2() { Dock = DockStyle.Fill };
        status = new Label()
        {
            Dock = DockStyle.Top,
            Height = 42,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 10, 0),
            ForeColor = Color.FromArgb(30, 80, 95),
            BackColor = Color.FromArgb(235, 248, 252)
        };
        start = new Button()
        {
            Text = "开始切换 HTTP → SOCKS5",
            Dock = DockStyle.Top,
            Height = 44,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(8, 161, 199),
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold)
        };
        remember = new CheckBox()
        {
            Text = "记住账号密码（本机加密）",
            Dock = DockStyle.Top,
            Height = 28,
            Checked = true,
            Padding = new Padding(10, 0, 0, 0),
            BackColor = Color.FromArgb(235, 248, 252),
            ForeColor = Color.FromArgb(40, 80, 95)
        };
        this.Text = "Litport 切换 SOCKS5";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(980, 720);
        this.BackColor = Color.White;
        start.FlatAppearance.BorderSize = 0;
        // Exceptions inside Init and RunSwitch are caught there and shown on the status label.
        start.Click += async (s, e) => await RunSwitch();
        // The Fill control is added first so it takes only the space left after the Top-docked
        // controls.
        this.Controls.Add(web);
        this.Controls.Add(start);
        this.Controls.Add(status);
        this.Controls.Add(remember);
        status.Text = "working...";
        Load += async (s, e) => await Init();
    }

    private async Task Init()
    {
        try
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "litport-webview-data");
            // A user data folder beside the executable keeps cookies and the login session between
            // runs.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
            await web.EnsureCoreWebView2Async(env);
            // Both handlers are attached before the first Navigate so that navigation already
            // triggers FillLogin.
            web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            web.CoreWebView2.Navigate(ProxiesUrl);
        }
        catch (Exception e)
        {
            status.Text = "failed: " + e.Message;
        }
    }

    private async Task FillLogin()
    {
        string[] cred = LoadCred();
        if (cred == null) cred = new string[] { "", "" };
        try
        {
            // The pause gives the page time to render its inputs; the source is then checked
            // because a redirect may have left the provider's host.
            await Task.Delay(800);
            if (!IsProviderPage(web.CoreWebView2.Source)) return;
            // Backslashes are doubled before quotes are escaped so the value fits a single-quoted
            // JavaScript literal: a'b\ becomes a'b\\ and then a\'b\\.
            string email = cred[0].Replace("\\", "\\\\").Replace("'", "\\'");
            string pass = cred[1].Replace("\\", "\\\\").Replace("'", "\\'");
            // set fires bubbling input and change events so page scripts see the new value; the
            // window flag binds listeners once per page load, and post waits 600 ms after the last
            // keystroke before sending litcred|email|password to the host.
            string script = "(function(){\n" +
                "              function set(el,v){if(!el)return;el.value=v;el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));}\n" +
                "              var e=document.querySelector('input[type=email],input[name=email]');\n" +
                "              var p=document.querySelector('input[type=password],input[name=password]');\n" +
                "              set(e,'" + email + "'); set(p,'" + pass + "');\n" +
                "              if(!window.__litcredBound){window.__litcredBound=1;function bind(){var ee=document.querySelector('input[type=email],input[name=email]');var pp=document.querySelector('input[type=password],input[name=password]');if(!ee||!pp)return;var t;function post(){clearTimeout(t);t=setTimeout(function(){try{window.chrome.webview.postMessage('litcred|'+ee.value+'|'+pp.value)}catch(x){}},600)}ee.addEventListener('input',post);pp.addEventListener('input',post)}bind();}\n" +
                "            })()";
            await web.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch
        {
        }
    }

    private async Task WaitNav(int ms = 30000)
    {
        // Completes on the next NavigationCompleted or after ms milliseconds, whichever comes
        // first, and callers continue either way; it must be subscribed before the navigation
        // finishes, hence the calls right after submit or Navigate.
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
        handler = (s, e) =>
        {
            web.CoreWebView2.NavigationCompleted -= handler;
            tcs.TrySetResult(true);
        };
        web.CoreWebView2.NavigationCompleted += handler;
        await Task.WhenAny(tcs.Task, Task.Delay(ms));
    }

    private async Task<int> SwitchOne()
    {
        // Picks the first settings form whose proxyType is HTTP, sets it to SOCKS5 and submits it,
        // which reloads the page; the script returns 'ok', or an empty string when no HTTP form is
        // left.
        string script = "(function(){\n" +
            "          var f=[...document.querySelectorAll(\"form[action='/users/proxies/settings']\")].find(function(x){var s=x.querySelector('[name=proxyType]');return s&&s.value==='HTTP';});\n" +
            "          if(!f)return '';\n" +
            "          f.querySelector('[name=proxyType]').value='SOCKS5';\n" +
            "          f.submit();\n" +
            "          return 'ok';\n" +
            "        })()";
        string result = await web.CoreWebView2.ExecuteScriptAsync(script);
        // Returns 0 at once when nothing was submitted, or 1 after the submit navigation and a 1.2
        // s settle delay.
        if (!(result ?? "").Contains("ok")) return 0;
        await WaitNav(30000);
        await Task.Delay(1200);
        return 1;
    }

    private async Task RunSwitch()
    {
        if (busy) return;
        busy = true;
        start.Enabled = false;
        try
        {
            try
            {
                string count = await web.CoreWebView2.ExecuteScriptAsync(SettingsFormCountScript);
                // Any count other than "0" means the current page already holds settings forms, so
                // it is processed in place.
                bool onSettings = (count ?? "").Trim('"') != "0";
                int switched = 0;
                if (onSettings)
                {
                    // At most 30 passes; the loop ends early only when no settings forms remain,
                    // so if forms remain but none is HTTP, each pass quickly adds 0.
                    for (int i = 0; i < 30; i++)
                    {
                        string left = await web.CoreWebView2.ExecuteScriptAsync(SettingsFormCountScript);
                        if ((left ?? "").Trim('"') == "0") break;
                        switched += await SwitchOne();
                    }
                }
                else
                {
                    web.CoreWebView2.Navigate(ProxiesUrl);
                    await WaitNav(30000);
                    await Task.Delay(1200);
                    string links = await web.CoreWebView2.ExecuteScriptAsync("(function(){var a=[...document.querySelectorAll('a[href*=\"/users/proxies/unlimited/\"]')].map(x=>x.getAttribute('href'));return JSON.stringify([...new Set(a)]);})()");
                    // The JSON array of unique hrefs is scanned for paths ending in a numeric id;
                    // ["/users/proxies/unlimited/42"] gives one match, which is prefixed with the
                    // site origin.
                    MatchCollection matches = Regex.Matches(links ?? "", "/users/proxies/unlimited/\\d+");
                    foreach (Match match in matches)
                    {
                        web.CoreWebView2.Navigate("https://litport.net" + match.Value);
                        await WaitNav(30000);
                        await Task.Delay(1200);
                        for (int i = 0; i < 30; i++)
                        {
                            string left = await web.CoreWebView2.ExecuteScriptAsync(SettingsFormCountScript);
                            if ((left ?? "").Trim('"') == "0") break;
                            switched += await SwitchOne();
                        }
                        await Task.Delay(600);
                    }
                }
                // switched totals the successful submits across all pages visited.
                status.Text = "done " + switched;
            }
            catch (Exception e)
            {
                status.Text = "failed: " + e.Message;
            }
        }
        finally
        {
            busy = false;
            start.Enabled = true;
        }
    }

    private void OnWebMessageReceived(object s, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // After the 8-character prefix the payload is split at the first '|' only, so a
            // password containing '|' stays whole.
            if (!IsProviderPage(args.Source)) return;
            string message = args.TryGetWebMessageAsString() ?? "";
            if (message.StartsWith("litcred|"))
            {
                string[] parts = message.Substring(8).Split(new char[] { '|' }, 2);
                if (parts.Length >= 2) SaveCred(parts[0], parts[1]);
            }
        }
        catch
        {
        }
    }

    private async void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Runs after every navigation, including reloads caused by SwitchOne's submits; FillLogin
        // handles its own errors, so this async void handler does not throw.
        await FillLogin();
    }
}
