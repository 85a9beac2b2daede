/*
 * Drives the user-center pages over HTTP: sign-in with a code sent by SMS, redirects back to
 * registered apps with the session, openid binding, the WeChat redirect, logout, JSONP session
 * answers and the refusal of unlicensed domains. xUnit builds a new instance for each test, so the
 * constructor stores the SMS settings that sendpwd needs before every test. SignIn asks for a
 * code, reads it back through Server.Sent and posts it to the login path. Requests on the same
 * client after SignIn are treated as signed in, while fresh clients from Server.Client start
 * signed out.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

public class UcenterTests
{
    readonly string wkey = Server.Licence().wkey;
    readonly HttpClient http = Server.Client();

    public UcenterTests()
    {
        Models.Setting.Set(wkey, "SmsAppKey", "k", "");
        Models.Setting.Set(wkey, "SmsAppSecret", "s", "");
    }
    /// <summary>
    /// The path parameter lets a caller add query values, such as toolkitId, to the login request.
    /// </summary>
    JToken SignIn(string mobile, string path = "/ucenter/login")
    {
        Assert.Equal("随机密码发送成功，请注意查收手机短信", (string)http.Post("/ucenter/sendpwd", ("mobile", mobile))["message"]);
        var code = (string)Server.Sent(mobile)["code"];
        return http.Post(path, ("mobile", mobile), ("vcode", code));
    }
    /// <summary>
    /// Responses are returned as they are, so tests read redirects from the Location header.
    /// </summary>
    HttpResponseMessage Get(string path, HttpClient client = null) => (client ?? http).GetAsync(path).Result;
    /// <summary>
    /// Single throws unless exactly one user of this tenant has the mobile.
    /// </summary>
    Models.User User(string mobile) => Server.Db().User.Single(u => u.wkey == wkey && u.mobile == mobile);

    [Fact]
    public void TheSignInPageAsksForTheMobileAndTheCode()
    {
        Models.Setting.Set(wkey, "OrganName", "测试机构", "");
        var page = http.Text("/ucenter");
        Assert.Contains("© 测试机构", page);
        Assert.Contains("/ucenter/sendpwd", page);
        Assert.Contains("name=\"vcode\"", page);
    }

    [Fact]
    public void SendpwdAndLoginSignTheUserIn()
    {
        Assert.Equal("手机号格式无效", (string)http.Post("/ucenter/sendpwd", ("mobile", "12"))["message"]);
        var login = SignIn("13600000001");
        // The code was sent to this mobile from another client, yet a new client is told to
        // request a code first, so a pending code belongs to the client that asked for it.
        Assert.Equal("请先获取随机登录密码", (string)Server.Client().Post("/ucenter/login", ("mobile", "13600000001"), ("vcode", "x"))["message"]);
        var other = Server.Client();
        other.Post("/ucenter/sendpwd", ("mobile", "13600000011"));
        Assert.Equal("您输入的登录密码错误", (string)other.Post("/ucenter/login", ("mobile", "13600000011"), ("vcode", "x"))["message"]);
        Assert.Equal("登录成功", (string)login["message"]);
        // The session returned by login is the sessionkey stored on the user row.
        Assert.Equal(User("13600000001").sessionkey, (string)login["session"]);
        var page = http.Text("/ucenter");
        Assert.Contains("新用户", page);
        Assert.Contains("13600000001", page);
        Assert.Contains("未绑定", page);
    }

    [Fact]
    public void BackGetsTheSessionAndClearDropsIt()
    {
        Server.Add(new Models.App { id = Models.MyContext.NewId(), wkey = wkey, app = "back", host = "app.example" });
        // Signed out, a back URL on a registered host gets the page (200) and is remembered; after
        // sign-in, a plain /ucenter redirects there with session appended.
        Assert.Equal(HttpStatusCode.OK, Get("/ucenter?back=http://app.example/p").StatusCode);
        var session = (string)SignIn("13600000002")["session"];
        Assert.Equal("http://app.example/p?session=" + session, Get("/ucenter").Headers.Location.OriginalString);
        // A back URL on an unregistered host is not followed.
        Assert.Equal(HttpStatusCode.OK, Get("/ucenter?back=http://other.example/p").StatusCode);
        // When the back URL already has a query, session is appended with "&".
        Assert.Equal("http://app.example/q?a=1&session=" + session, Get("/ucenter?back=http://app.example/q?a=1").Headers.Location.OriginalString);
        Get("/ucenter?back=http://app.example/r");
        // "clear" forgets the back URL that /r set just before, so the next /ucenter shows the
        // page instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, Get("/ucenter?back=clear").StatusCode);
        Assert.Equal(HttpStatusCode.OK, Get("/ucenter").StatusCode);
    }

    [Fact]
    public void AnOpenidIsBoundAtLoginAndSignsInAgainUntilUnbound()
    {
        // Logging in with toolkitId stores it as the user's wxopenid.
        SignIn("13600000003", "/ucenter/login?toolkitId=openid-3");
        Assert.Equal("openid-3", User("13600000003").wxopenid);
        var other = Server.Client();
        // A client that has never signed in is signed in by the bound openid alone and redirected
        // to /ucenter without the query.
        Assert.Equal("/ucenter", Get("/ucenter?toolkitId=openid-3", other).Headers.Location.OriginalString);
        Assert.Contains("已绑定", other.Text("/ucenter"));
        Assert.True((bool)other.Json("/ucenter/unbind")["success"]);
        Assert.Equal("", User("13600000003").wxopenid);
        // After unbinding, the same toolkitId no longer signs in, and the code form is shown
        // again.
        Assert.Contains("/ucenter/sendpwd", Server.Client().Text("/ucenter?toolkitId=openid-3"));
    }

    [Fact]
    public void InWeChatTheBrowserIsSentToWeChatsSignIn()
    {
        Models.Setting.Set(wkey, "WxAppId", "wxid", "");
        Models.Setting.Set(wkey, "WxAppSecret", "wxsecret", "");
        http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 MicroMessenger/8.0");
        // A WeChat user agent with app id and secret set redirects to an external auth URL that
        // carries the app id and the userinfo scope.
        Assert.StartsWith("https://openapi.wlniao.com/wx/auth?appid=wxid&scope=snsapi_userinfo&redirect_uri=", Get("/ucenter").Headers.Location.OriginalString);
    }

    [Fact]
    public void LogoutClearsTheSession()
    {
        SignIn("13600000004");
        var answer = Get("/ucenter/logout");
        Assert.Equal("/ucenter", answer.Headers.Location.OriginalString);
        var cookies = string.Join(";", answer.Headers.GetValues("Set-Cookie"));
        // Logout empties the wxsid cookie, sets okey to logout and clears the stored sessionkey.
        Assert.Contains("wxsid=;", cookies);
        Assert.Contains("okey=logout", cookies);
        Assert.Equal("", User("13600000004").sessionkey);
        Assert.Contains("/ucenter/sendpwd", http.Text("/ucenter"));
    }

    [Fact]
    public void JsonpAnswersTheSessionAndRefusesABadName()
    {
        // Signed out, the callback gets an empty session and message; signed in, it gets "login",
        // and through logout it gets "logout". Dotted names are accepted, but names with
        // parentheses are answered with 400.
        Assert.Equal("cb({\"success\":true,\"session\":\"\",\"message\":\"\"})", http.Text("/ucenter?callback=cb"));
        var session = (string)SignIn("13600000005")["session"];
        Assert.Equal("app.cb({\"success\":true,\"session\":\"" + session + "\",\"message\":\"login\"})", http.Text("/ucenter?callback=app.cb"));
        Assert.Equal("cb({\"success\":true,\"session\":\"\",\"message\":\"logout\"})", http.Text("/ucenter/logout?callback=cb"));
        Assert.Equal(HttpStatusCode.BadRequest, Get("/ucenter?callback=alert(1)").StatusCode);
    }

    [Fact]
    public void AnUnlicensedDomainGetsThe404PageOrTheJsonpRefusal()
    {
        var other = Server.Client("unlicensed.example");
        Assert.Contains("404 您访问的地址无效", other.Text("/ucenter"));
        // A JSONP request from an unlicensed host gets success false with logout true instead of
        // the page.
        Assert.Equal("cb({\"success\":false,\"logout\":true,\"message\":\"404 您访问的地址无效\"})", other.Text("/ucenter?callback=cb"));
    }
}
