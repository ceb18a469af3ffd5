// Stand-in for the proxy provider's site, which can't be reached from here: a sign-in page for one
// account and, behind it, proxy packages whose proxies are set to HTTP or SOCKS5. It keeps all in
// memory and serves HTTPS on 127.0.0.1 with a self-signed certificate.
// Arguments: port email password.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

int port = int.Parse(args[0]);
string email = args[1], password = args[2], session = Guid.NewGuid().ToString("N");
var packages = new Dictionary<int, Dictionary<int, string>>
{
    [1] = new() { [11] = "HTTP", [12] = "HTTP" },
    [2] = new() { [21] = "HTTP", [22] = "SOCKS5" },
    [3] = new() { [31] = "HTTP" },
};
using RSA key = RSA.Create(2048);
X509Certificate2 certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();

bool SignedIn(HttpContext c) => c.Request.Cookies["session"] == session;
IResult Page(string body) => Results.Content("<!DOCTYPE html><html><body>" + body + "</body></html>", "text/html; charset=utf-8");
IResult SignInPage(string error) => Page(error + "<form method='post' action='/login'><input type='email' name='email'> <input type='password' name='password'> <button>Sign in</button></form>");
string Option(string type, string current) => $"<option{(type == current ? " selected" : "")}>{type}</option>";

app.MapGet("/login", () => SignInPage(""));
app.MapPost("/login", async (HttpContext c) =>
{
    IFormCollection form = await c.Request.ReadFormAsync();
    if (form["email"] != email || form["password"] != password) return SignInPage("<p>Wrong email or password.</p>");
    c.Response.Cookies.Append("session", session);
    return Results.Redirect("/users/proxies/unlimited");
});
app.MapGet("/users/proxies/unlimited", (HttpContext c) => !SignedIn(c) ? Results.Redirect("/login")
    : Page(string.Concat(packages.Keys.Select(id => $"<p><a href='/users/proxies/unlimited/{id}'>Package {id}</a></p>"))));
app.MapGet("/users/proxies/unlimited/{id:int}", (HttpContext c, int id) => !SignedIn(c) ? Results.Redirect("/login")
    : !packages.TryGetValue(id, out var proxies) ? Results.NotFound()
    : Page(string.Concat(proxies.Select(p => $"<form method='post' action='/users/proxies/settings'><input type='hidden' name='id' value='{p.Key}'>Proxy {p.Key} "
        + $"<select name='proxyType'>{Option("HTTP", p.Value)}{Option("SOCKS5", p.Value)}</select> <button>Save</button></form>"))));
app.MapPost("/users/proxies/settings", async (HttpContext c) =>
{
    if (!SignedIn(c)) return Results.Redirect("/login");
    IFormCollection form = await c.Request.ReadFormAsync();
    int id = int.Parse(form["id"]);
    var owner = packages.First(p => p.Value.ContainsKey(id));
    owner.Value[id] = form["proxyType"];
    return Results.Redirect("/users/proxies/unlimited/" + owner.Key);
});
app.Run();
