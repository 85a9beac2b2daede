using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the real program once (Program.Main, real MariaDB) and, from the tests' own code, puts
/// a licence for 127.0.0.1 into wKey's cache as a successful check would leave it.
/// </summary>
public static class Server
{
    public static readonly string Url;
    public static readonly string Token = "test-token";
    static Server()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WLN_CONNSTR")))
        {
            Environment.SetEnvironmentVariable("WLN_CONNSTR", "Server=127.0.0.1;Database=icenter;User=icenter;Password=icenter");
        }
        // Binding port 0 lets the OS choose a free port, which is read and released so the program
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("ListenPort", port.ToString());
        Url = "http://127.0.0.1:" + port;
        new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
        using var probe = new HttpClient();
        // Up to 120 tries half a second apart, or about a minute. Any HTTP answer ends the wait,
        // since only a failed connection throws.
        for (var i = 0; i < 120; i++)
        {
            try { probe.GetAsync(Url + "/xserver/token").Wait(); return; }
            catch { Thread.Sleep(500); }
        }
        throw new Exception("the program did not start");
    }
    /// <summary>A new tenant key, licensed for 127.0.0.1 from here on.</summary>
    public static Wlniao.i.wKey Licence(int organ = 0, int user = 0, string wepay = "")
    {
        var key = new Wlniao.i.wKey
        {
            wkey = Random.Shared.NextInt64(100000000000, 999999999999).ToString(),
            domains = "127.0.0.1", Domain = "127.0.0.1", organ = organ, user = user, wepay = wepay,
            Token = Token, SuperId = "", CacheTime = DateTime.Now.AddHours(1)
        };
        var cache = (IDictionary)typeof(Wlniao.i.wKey).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        cache["127.0.0.1"] = key;
        return key;
    }
    /// <summary>An app API path signed as the apps sign it: values sorted by key, then the Token.</summary>
    public static string Signed(string action, params (string key, string value)[] args)
    {
        // For example, args (b,2) and (a,1) with timespan t sort as a, b, timespan, so sig is the
        // MD5 of 12 + t + Token. Empty values are still sent but are left out of the signature.
        var list = args.Append((key: "timespan", value: Wlniao.DateTools.GetUnix().ToString())).ToList();
        list.Sort((a, b) => a.key.CompareTo(b.key));
        var sig = Wlniao.Encryptor.Md5Encryptor32(string.Concat(list.Where(a => a.value != "").Select(a => a.value)) + Token);
        return "/app/" + action + "?" + string.Join("&", list.Append((key: "sig", value: sig)).Select(a => a.key + "=" + Uri.EscapeDataString(a.value)));
    }
    public static HttpClient Client(string host = null)
    {
        // Redirects are not followed, so tests can read Location. Each client keeps its own
        // cookies, so sessions stay with the client that signed in.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
        if (host != null)
        {
            client.DefaultRequestHeaders.Host = host;
        }
        return client;
    }
    public static string Text(this HttpClient client, string path)
    {
        return WebUtility.HtmlDecode(client.GetStringAsync(path).Result);
    }
    public static JToken Json(this HttpClient client, string path)
    {
        return JToken.Parse(client.Text(path));
    }
    public static JToken Post(this HttpClient client, string path, params (string, string)[] form)
    {
        var body = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        // The body is parsed as JSON whatever the status code.
        return JToken.Parse(client.PostAsync(path, body).Result.Content.ReadAsStringAsync().Result);
    }
    /// <summary>The last message the SMS or WeChat stand-in put in its outbox that names the text.</summary>
    public static JObject Sent(string text)
    {
        // Throws if no line holds the text.
        return JObject.Parse(File.ReadAllLines("outbox.txt").Last(l => l.Contains(text)));
    }
    public static void Add(params object[] rows)
    {
        using var db = Db();
        db.AddRange(rows);
        db.SaveChanges();
    }
    public static Models.MyContext Db()
    {
        return new Models.MyContext();
    }
}
