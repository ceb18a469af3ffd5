/*
 * Tests the form's private helpers through reflection, and drives the whole form end to end. Each
 * Window starts the ProviderSite program as its own dotnet process on a free loopback port, and
 * points the browser's host name at that port through extra browser arguments. It then builds and
 * shows the form on one shared STA message-loop thread. The tests poll the page with Until and
 * Eval, and they read the status label and start button through form.Invoke to learn when a switch
 * is finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// One class, so the windows, each with its own browser on the same data folder, come one at a time.
public class JobTests
{
    /// <summary>
    /// Includes Static, so the same flags find the form's static helpers for Call and CredFile and
    /// its instance fields for Get.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static JobTests()
    {
        // Keeps the user's own saved sign-in out of reach: under Mono, LocalApplicationData follows this.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "litport-tests")).FullName);
    }

    private static string CredFile => (string)typeof(LitportSwitchForm).GetProperty("CredFile", Private).GetValue(null);

    /// <summary>
    /// Invokes a private static method of the form by name; a name that isn't found gives a null
    /// method and so a NullReferenceException.
    /// </summary>
    private static object Call(string name, params object[] args) => typeof(LitportSwitchForm).GetMethod(name, Private).Invoke(null, args);

    [Fact]
    public void ProviderPageIsTheSiteOrASubdomainWithItsSchemeAndPort()
    {
        Assert.True((bool)Call("IsProviderPage", "https://litport.net/users/proxies/unlimited"));
        Assert.True((bool)Call("IsProviderPage", "https://www.litport.net/login"));
        Assert.False((bool)Call("IsProviderPage", "https://notlitport.net/login"));
        Assert.False((bool)Call("IsProviderPage", "http://litport.net/login"));
        Assert.False((bool)Call("IsProviderPage", "https://litport.net:8443/login"));
        // Text that isn't a URL must give false rather than throw, or Invoke would surface a
        // TargetInvocationException.
        Assert.False((bool)Call("IsProviderPage", "not a url"));
    }

    [Fact]
    public void EncryptedValueComesBackAndAnEmptyOrBrokenOneAsEmpty()
    {
        Assert.Equal("pass|word", Call("Dec", Call("Enc", "pass|word")));
        Assert.Equal("", Call("Dec", Call("Enc", "")));
        Assert.Equal("", Call("Dec", "not base64!"));
    }

    [Fact]
    public void StartOpensTheSignInPageFilledWithTheSavedSignIn()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredFile));
        // The file holds the email, then the password, one encrypted value per line; the quote and
        // backslash check that the values reach the page unchanged.
        File.WriteAllLines(CredFile, new[] { (string)Call("Enc", "me@example.com"), (string)Call("Enc", "it's\\mine") });
        using (Window w = new Window())
        {
            // Eval gives JSON text, so the string keeps its quotes and the page's backslash comes
            // back doubled: it's\mine reads as it's\\mine, written \\\\ in this C# literal.
            w.Until(() => w.Eval("location.pathname+'|'+document.querySelector('[name=email]').value+'|'+document.querySelector('[name=password]').value") == "\"/login|me@example.com|it's\\\\mine\"");
            Assert.Equal("working...", w.Status);
        }
    }

    [Fact]
    public void TypedSignInIsSavedOnlyWhileTheBoxIsChecked()
    {
        File.Delete(CredFile);
        using (Window w = new Window())
        {
            w.Until(() => w.Eval("window.__litcredBound") == "1");
            w.Ui(() => w.Get<CheckBox>("remember").Checked = false);
            w.Type("one@example.com", "one");
            // A file that is never written can't be polled for, so the form gets a fixed two
            // seconds before the check.
            Thread.Sleep(2000);
            Assert.False(File.Exists(CredFile));
            w.Ui(() => w.Get<CheckBox>("remember").Checked = true);
            w.Type("two@example.com", "two|2");
            // ReadAllLines throws while the file is missing, and Until counts that as not yet.
            w.Until(() => File.ReadAllLines(CredFile).Select(line => (string)Call("Dec", line)).SequenceEqual(new[] { "two@example.com", "two|2" }));
        }
    }

    [Fact]
    public void SwitchFromTheProxiesListLeavesEveryProxySocks5()
    {
        using (Window w = new Window())
        {
            w.SignIn();
            // A fresh site per Window gives proxies 11, 12, 21 and 31 as HTTP, so 4; Http leaves
            // the browser on package 3, and Go("") returns to the list before the click.
            int http = w.Http(1, 2, 3);
            w.Go("");
            w.Click();
            Assert.Equal("done " + http, w.Status);
            Assert.Equal(0, w.Http(1, 2, 3));
        }
    }

    [Fact]
    public void SwitchOnAPackagePageSwitchesThatPageOnly()
    {
        using (Window w = new Window())
        {
            w.SignIn();
            // On a fresh site others is 3 (11, 12, 31) and http is 1 (21); counting package 2 last
            // leaves the browser on its page for the click.
            int others = w.Http(1, 3);
            int http = w.Http(2);
            w.Click();
            Assert.Equal("done " + http, w.Status);
            Assert.Equal(0, w.Http(2));
            Assert.Equal(others, w.Http(1, 3));
        }
    }

    // The window, shown on the one thread that runs the windows' message loop, against a new
    // stand-in of the site.
    private sealed class Window : IDisposable
    {
        private const string Pages = "https://litport.net/users/proxies/unlimited";
        /// <summary>
        /// Shared by every Window and made on first use, so all the forms live on one message-loop
        /// thread.
        /// </summary>
        private static readonly Control Loop = StartLoop();
        private readonly Process site;
        private readonly LitportSwitchForm form;

        public Window()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "LitportSwitch.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Takes the first ProviderSite.dll built in any configuration, so the site must be
            // built before the tests run.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs/ProviderSite/bin"), "ProviderSite.dll", SearchOption.AllDirectories)[0];
            site = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} user@example.com secret") { UseShellExecute = false });
            // The TcpClient constructor throws until the site listens, and Until retries on that.
            Until(() => new TcpClient("127.0.0.1", port).Connected);
            // Read when the form starts its browser, so it must be set before the form is made; it
            // sends the provider's host to the local port and accepts the self-signed certificate.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", $"--host-resolver-rules=\"MAP litport.net 127.0.0.1:{port}\" --ignore-certificate-errors");
            form = (LitportSwitchForm)Loop.Invoke(new Func<Form>(() => new LitportSwitchForm()));
            Loop.Invoke(new Action(form.Show));
        }

        private static Control StartLoop()
        {
            // Under Mono, the first control made decides which thread runs every window's awaits.
            Control loop = null;
            // The caller waits on ready so that Loop is set; CreateControl gives the control a
            // handle so Invoke works, and Application.Run with no form pumps messages until the
            // process ends.
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(() =>
            {
                loop = new Control();
                loop.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return loop;
        }

        public string Status => Ui(() => Get<Label>("status").Text);

        public T Get<T>(string field) => (T)typeof(LitportSwitchForm).GetField(field, Private).GetValue(form);

        public T Ui<T>(Func<T> f) => (T)form.Invoke(f);

        public void Ui(Action a) => form.Invoke(a);

        /// <summary>
        /// Starts the script on the form's thread and waits for Result on the test thread, so the
        /// loop thread stays free to run the script's continuations.
        /// </summary>
        public string Eval(string script) => Ui(() => Get<WebView2>("web").CoreWebView2.ExecuteScriptAsync(script)).Result;

        /// <summary>
        /// Polls every 200 ms for up to the given seconds; an exception from done counts as not
        /// yet, and the timeout carries the last exception's message, or none.
        /// </summary>
        public void Until(Func<bool> done, int seconds = 90)
        {
            Exception last = null;
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                try
                {
                    if (done()) return;
                }
                catch (Exception e)
                {
                    last = e;
                }
            }
            throw new TimeoutException(last?.Message);
        }

        public void Go(string path)
        {
            Ui(() => Get<WebView2>("web").CoreWebView2.Navigate(Pages + path));
            Loaded(Pages + path);
        }

        /// <summary>
        /// For a url U, the JSON result must be "Ucomplete", quotes included.
        /// </summary>
        private void Loaded(string url) => Until(() => Eval("location.href+document.readyState") == "\"" + url + "complete\"");

        // Types into the sign-in fields as a user does, then runs what follows in the same turn.
        public void Type(string email, string password, string then = "")
        {
            // Each value is followed by an input event, as typing raises; then runs in the same
            // evaluation, so a submit follows at once.
            Eval("[['email','" + email + "'],['password','" + password + "']].forEach(function(f){var e=document.querySelector('[name='+f[0]+']');e.value=f[1];e.dispatchEvent(new Event('input'));});" + then);
        }

        public void SignIn()
        {
            Loaded("https://litport.net/login");
            Type("user@example.com", "secret", "document.forms[0].submit()");
            Loaded(Pages);
        }

        public int Http(params int[] packages)
        {
            return packages.Sum(id =>
            {
                Go("/" + id);
                return int.Parse(Eval("[...document.querySelectorAll('[name=proxyType]')].filter(s=>s.value==='HTTP').length"));
            });
        }

        public void Click()
        {
            Ui(() => Get<Button>("start").PerformClick());
            // Returns once the start button is enabled again, which the tests take as the end of
            // the run.
            Until(() => Ui(() => Get<Button>("start").Enabled));
        }

        public void Dispose()
        {
            // The form closes on its own thread before the site stops, and the wait keeps one site
            // from outliving its test.
            Ui(form.Close);
            site.Kill();
            site.WaitForExit();
        }
    }
}
