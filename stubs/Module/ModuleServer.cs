// Stand-in for the Wi-Fi module (a device, not here): while unconfigured it serves one page,
// /cmd_do=wifi, with its status, its name and the networks it sees, and takes the home network's
// credentials (savewifi) or forgets them (reboot) by form POST. It listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeldaNo.Module;

public sealed class ModuleServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, string> networks;
    string? ssid, password;
    bool outcomePending;

    /// <param name="networks">The networks the module sees, each with its password ("" when open).</param>
    public ModuleServer(string name, IDictionary<string, string> networks, int port = 0)
    {
        Name = name;
        this.networks = new(networks);
        Port = port != 0 ? port : FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = ServeAsync();
    }

    public string Name { get; }
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/cmd_do=wifi";
    public string Status { get; private set; } = "Idle";

    /// <summary>Every form posted to the module, in order.</summary>
    public List<Dictionary<string, string>> Received { get; } = [];

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }

            var response = context.Response;
            if (context.Request.Url!.AbsolutePath != "/cmd_do=wifi")
                response.StatusCode = 404;
            else
            {
                if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    Apply(ParseForm(await reader.ReadToEndAsync()));
                }
                else
                    Advance();
                var page = Encoding.UTF8.GetBytes(Page());
                response.ContentType = "text/html; charset=utf-8";
                await response.OutputStream.WriteAsync(page);
            }
            response.Close();
        }
    }

    void Apply(Dictionary<string, string> form)
    {
        lock (Received)
            Received.Add(form);
        if (form.ContainsKey("reboot"))
        {
            ssid = password = null;
            outcomePending = false;
            Status = "Idle";
        }
        else if (form.ContainsKey("savewifi"))
        {
            ssid = form.GetValueOrDefault("ssid", "");
            password = form.GetValueOrDefault("passwd", "");
            outcomePending = true;
            Status = "Connecting";
        }
    }

    /// <summary>The GET after the credentials still finds the module connecting; the next ones show how it went.</summary>
    void Advance()
    {
        if (Status != "Connecting")
            return;
        if (outcomePending)
        {
            outcomePending = false;
            return;
        }
        Status = !networks.TryGetValue(ssid!, out var expected) ? "No AP found"
            : expected == password ? "Connected OK"
            : "Wrong password";
    }

    string Page()
    {
        var rows = string.Concat(networks.Keys.Select(n =>
            $"<tr><td><input type=\"radio\" name=\"ssid\" value=\"{WebUtility.HtmlEncode(n)}\"/></td></tr>\n"));
        return $"""
            <html><body>
            <h2>{Name}</h2>
            <br/>Status: <b>{Status}</b>
            <form method="post" action="/cmd_do=wifi">
            <table>
            {rows}</table>
            <p><input type="password" name="passwd"/> <input type="submit" name="savewifi" value="savewifi"/></p>
            </form>
            </body></html>
            """;
    }

    static Dictionary<string, string> ParseForm(string body) =>
        body.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(kv => WebUtility.UrlDecode(kv[0]), kv => WebUtility.UrlDecode(kv.ElementAtOrDefault(1) ?? ""));

    public void Dispose() => listener.Close();
}
