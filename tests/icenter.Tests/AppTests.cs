/*
 * Exercises the signed app API end to end: each call gets a signed path from Server.Signed, and
 * its JSON answer is checked for data, message or success. The tests cover the licence domain
 * check, signatures and expiry, and app enrollment. They also cover permission resolution from
 * rows, roles, organ roles and SuperId, and SMS random-password login. The rest cover user and
 * account lookups, tenant settings, labels, enums and organs, WeChat template pushes, and the
 * token service. Every test first sets up a licence with Server.Licence, and many then seed rows
 * with Server.Add before calling.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class AppTests
{
    /// <summary>
    /// One client is shared by all tests in the class.
    /// </summary>
    static readonly HttpClient http = Server.Client();
    /// <summary>
    /// Call prepends app=demo, so every helper call acts as the demo app. Tests that need another
    /// app, or no app, build the path themselves.
    /// </summary>
    static JToken Call(string action, params (string, string)[] args) => http.Json(Server.Signed(action, args.Prepend(("app", "demo")).ToArray()));
    static string Id() => Models.MyContext.NewId();

    [Fact]
    public void ACachedLicenceThatNoLongerListsTheDomainIsRefusedThenFetchedAnew()
    {
        var key = Server.Licence();
        Assert.Equal(key.wkey, (string)Call("check")["data"]);
        // Only the licence's domains change here; the tenant key stays the same.
        key.domains = "other.example";
        // The first check after the change is refused for the domain mismatch; the next one gets
        // the invalid-page message instead.
        Assert.Equal("当前访问的域名与授权内容不一致", (string)Call("check")["message"]);
        Assert.Equal("404 您正在访问的页面无效!", (string)Call("check")["message"]);
    }

    [Fact]
    public void CallsWithoutAppABadSignatureOrAnOldTimespanAreRefused()
    {
        Server.Licence();
        // An unsigned call with no app gets the invalid-app message.
        Assert.Equal("应用标识无效，请确认iApp参数配置是否正确", (string)http.Json("/app/check")["message"]);
        // Prefixing the signature with x makes it fail with token error.
        Assert.Equal("token error", (string)http.Json(Server.Signed("check", ("app", "demo")).Replace("sig=", "sig=x"))["message"]);
        // A negative timespan is reported as expired.
        var old = Server.Signed("check", ("app", "demo")).Replace("timespan=", "timespan=-");
        Assert.Equal("request is expired", (string)http.Json(old)["message"]);
        var wkey = Server.Licence().wkey;
        // Once the tenant stores a Token setting, the signature is rebuilt by hand to show the
        // rule. Take the query parameters other than sig and sort the name=value strings. Then
        // join only their values, append the stored token, and take the 32-character MD5.
        Models.Setting.Set(wkey, "Token", "stored", "");
        var signed = Server.Signed("check", ("app", "demo"));
        var sig = Wlniao.Encryptor.Md5Encryptor32(string.Concat(signed.Split('?')[1].Split('&').Where(p => !p.StartsWith("sig")).OrderBy(p => p).Select(p => p.Split('=')[1])) + "stored");
        // Everything before &sig= is kept and the hand-made signature is appended; success shows
        // the server signs with the stored Token.
        Assert.True((bool)http.Json(signed.Split("&sig=")[0] + "&sig=" + sig)["success"]);
    }

    [Fact]
    public void EnrollStoresTheAppAndASecondEnrollReplacesItsMenusAndAuthorities()
    {
        var wkey = Server.Licence().wkey;
        // Before any enroll, check reports uninstall.
        Assert.Equal("uninstall", (string)Call("check")["message"]);
        string Enroll(string name, string menu, string authority)
        {
            // The JSON body holds one enum whose label is the app name, one menu requiring
            // Biz_Demo, and one authority of type 2.
            var body = "{\"enums\":[{\"key\":\"Color-Red\",\"label\":\"" + name + "\"}],\"menus\":[{\"code\":\"" + menu + "\",\"name\":\"菜单\",\"authority\":\"Biz_Demo\"}],\"authoritys\":[{\"code\":\"" + authority + "\",\"name\":\"权限\",\"type\":2}]}";
            var path = Server.Signed("enroll", ("app", "demo"), ("name", name), ("host", "demo.example"));
            return (string)JToken.Parse(http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result)["message"];
        }
        Assert.Equal("应用注册成功", Enroll("演示", "m1", "a1"));
        Assert.Equal("install", (string)Call("check")["message"]);
        // The second enroll uses new menu and authority codes.
        Assert.Equal("应用注册成功", Enroll("演示二", "m2", "a2"));
        var db = Server.Db();
        // Single on the app, menu and enum tables shows the second enroll replaced those rows
        // rather than adding to them. The enum parent is the key part before the hyphen: Color
        // from Color-Red.
        Assert.Equal("演示二", db.App.Single(a => a.wkey == wkey).name);
        Assert.Equal("m2", db.AppMenu.Single(a => a.wkey == wkey).code);
        Assert.Equal("Biz_Demo", db.AppMenu.Single(a => a.wkey == wkey).authority);
        Assert.Equal(2, db.Authority.Single(a => a.wkey == wkey && a.code == "a2").type);
        Assert.Equal("Color", db.Enum.Single(a => a.wkey == wkey).parent);
        Assert.Equal("演示二", db.Enum.Single(a => a.wkey == wkey).label);
        Assert.Equal("http://demo.example?ihost=127.0.0.1", (string)Call("apphost", ("appcode", "demo"))["data"]);
        Assert.Equal("app not found", (string)Call("apphost", ("appcode", "none"))["message"]);
    }

    [Fact]
    public void PermissionFollowsDirectRowsRolesAndTheSuperId()
    {
        var wkey = Server.Licence().wkey;
        // Manager grants Biz_User and System_Apps, and s-role also has a state 0 row for Biz_User.
        // s-row has no role, only a state 1 row for Biz_Pay.edit.
        Server.Add(new Models.Roles { id = Id(), wkey = wkey, code = "Manager", name = "管理员", permission = ",Biz_User,System_Apps," },
            new Models.Account { id = Id(), wkey = wkey, sid = "s-role", role = "Manager" },
            new Models.Permission { id = Id(), wkey = wkey, sid = "s-role", code = "Biz_User", organ = "", state = 0 },
            new Models.Permission { id = Id(), wkey = wkey, sid = "s-row", code = "Biz_Pay.edit", organ = "", state = 1 });
        bool Has(string sid, string code) => (bool)Call("permission", ("sid", sid), ("code", code))["data"];
        // The expected answers show the rules. System is granted through the role's System_Apps,
        // and Biz_Pay through the Biz_Pay.edit row, so a held code that begins with the asked code
        // counts. A state 0 row removes Biz_User although the role grants it. A comma list passes
        // when any code passes. s-super holds nothing until SuperId names it.
        Assert.True(Has("s-role", "System"));
        Assert.False(Has("s-role", "Biz_User"));
        Assert.True(Has("s-role", "Biz_User,System_Apps"));
        Assert.True(Has("s-row", "Biz_Pay"));
        Assert.False(Has("s-super", "Biz_Pay"));
        Models.Setting.Set(wkey, "SuperId", "s-super", "");
        Assert.True(Has("s-super", "Biz_Pay"));
        // Leaving out code gives the no-code message, not false.
        Assert.Equal("未指定要校验的权限代码", (string)Call("permission", ("sid", "s-role"))["message"]);
    }

    [Fact]
    public void PermissionOrganChecksOrganRolesAndRows()
    {
        var wkey = Server.Licence().wkey;
        // s1 holds the Clerk role (type 1, granting Org_View) in organ 01. It has a state 1
        // Org_Edit row in 02 and a state 0 Org_View row in 03. The organ sort values run opposite
        // to their ids.
        Server.Add(new Models.Roles { id = Id(), wkey = wkey, code = "Clerk", name = "职员", type = 1, permission = ",Org_View," },
            new Models.OrganRole { id = Id(), wkey = wkey, sid = "s1", organ = wkey + "01", role = "Clerk" },
            new Models.Permission { id = Id(), wkey = wkey, sid = "s1", code = "Org_Edit", organ = wkey + "02", state = 1 },
            new Models.Permission { id = Id(), wkey = wkey, sid = "s1", code = "Org_View", organ = wkey + "03", state = 0 },
            new Models.Organ { id = wkey + "01", wkey = wkey, name = "一", state = 1, sort = 3 },
            new Models.Organ { id = wkey + "02", wkey = wkey, name = "二", state = 1, sort = 2 },
            new Models.Organ { id = wkey + "03", wkey = wkey, name = "三", state = 1, sort = 1 });
        // Organ ids are the tenant key plus a suffix; an empty organ argument is sent as an empty
        // value.
        bool Has(string organ, string code = "") => (bool)Call("permissionorgan", ("sid", "s1"), ("organ", organ == "" ? "" : wkey + organ), ("code", code))["data"];
        // Without a code, an organ role or a state 1 row admits the organ, but 03, with only a
        // state 0 row, is refused.
        Assert.True(Has("01"));
        Assert.True(Has("02"));
        Assert.False(Has("03"));
        // With a code, 01 grants only what Clerk grants and 02 grants its row. The state 0 row
        // blocks Org_View in 03. An empty organ passes for Org_Edit, which s1 holds in 02.
        Assert.True(Has("01", "Org_View"));
        Assert.False(Has("01", "Org_Edit"));
        Assert.True(Has("02", "Org_Edit"));
        Assert.False(Has("03", "Org_View"));
        Assert.True(Has("", "Org_Edit"));
        Assert.Equal("未指定要校验的机构", (string)Call("permissionorgan", ("sid", "s1"))["message"]);
        // s1's organ list holds 01 and 02 but not 03, in that order, although their sort values
        // are 3 and 2.
        Assert.Equal(new[] { wkey + "01", wkey + "02" }, Call("getorganlist", ("sid", "s1"))["data"].Select(o => (string)o["id"]).ToArray());
    }

    [Fact]
    public void ForMenuTakesRoleCodesWhenNoRowDecides()
    {
        var wkey = Server.Licence().wkey;
        Server.Add(new Models.Roles { id = Id(), wkey = wkey, code = "Member", name = "成员", permission = ",Biz_Menu," },
            new Models.Account { id = Id(), wkey = wkey, sid = "m1", role = "Member" },
            new Models.Permission { id = Id(), wkey = wkey, sid = "m1", code = "Biz_Off", organ = "", state = 0 });
        // ForMenu is called directly here. A role code grants, and a state 0 row denies Biz_Off.
        // The list Biz_Off,Biz_Menu still passes through Biz_Menu. Codes in the extra array grant
        // without any row, and an empty sid is refused.
        Assert.True(Models.Permission.ForMenu(wkey, "m1", "Biz_Menu", new string[0]));
        Assert.False(Models.Permission.ForMenu(wkey, "m1", "Biz_Off", new string[0]));
        Assert.True(Models.Permission.ForMenu(wkey, "m1", "Biz_Off,Biz_Menu", new string[0]));
        Assert.True(Models.Permission.ForMenu(wkey, "m1", "Biz_Given", new[] { "Biz_Given" }));
        Assert.False(Models.Permission.ForMenu(wkey, "", "Biz_Menu", new string[0]));
    }

    [Fact]
    public void RandpwdSendsThePasswordAndLoginTakesIt()
    {
        var wkey = Server.Licence().wkey;
        // The mobile format is checked before the SmsAppKey setting, and both come before any
        // message is sent.
        Assert.Equal("手机号格式无效", (string)Call("randpwd", ("mobile", "123"))["message"]);
        Assert.Equal("短信接口密钥SmsAppKey未设置", (string)Call("randpwd", ("mobile", "13800000001"))["message"]);
        Models.Setting.Set(wkey, "SmsAppKey", "k", "");
        Models.Setting.Set(wkey, "SmsAppSecret", "s", "");
        var sent = Call("randpwd", ("mobile", "13800000001"));
        Assert.Equal("随机密码发送成功", (string)sent["message"]);
        // Server.Sent gives what was captured for this mobile number, and code is the password
        // that was sent.
        var code = (string)Server.Sent("13800000001")["code"];
        Assert.Equal("您输入的登录密码错误", (string)Call("login", ("mobile", "13800000001"), ("pwdcode", "x"))["message"]);
        var login = Call("login", ("mobile", "13800000001"), ("pwdcode", code));
        // Logging in with the sent code returns the same data that randpwd returned. The same code
        // cannot be used a second time.
        Assert.Equal((string)sent["data"], (string)login["data"]);
        Assert.Equal("请先获取随机登录密码", (string)Call("login", ("mobile", "13800000001"), ("pwdcode", code))["message"]);
    }

    [Fact]
    public void LookupsFindUsersAndAccounts()
    {
        var wkey = Server.Licence().wkey;
        Server.Add(new Models.User { id = Id(), wkey = wkey, sid = "u-1", mobile = "13900000002", sessionkey = "sk1", wxopenid = "ox1", name = "张三" },
            new Models.User { id = Id(), wkey = wkey, sid = "u-2", mobile = "13900000003" },
            new Models.Account { id = Id(), wkey = wkey, sid = "a-1", account = "admin", name = "管理" });
        Assert.Equal("admin", (string)Call("getaccount", ("sid", "a-1"))["data"]["account"]);
        Assert.Equal("账号信息获取失败", (string)Call("getaccount", ("sid", "a-2"))["message"]);
        Assert.Equal("u-1", (string)Call("getsid", ("mobile", "13900000002"))["data"]);
        Assert.Equal("此手机号未注册用户", (string)Call("getsid", ("mobile", "13900000009"))["message"]);
        // getwxopenid takes a mobile, a session key or a sid in the same key parameter.
        foreach (var key in new[] { "13900000002", "sk1", "u-1" })
        {
            Assert.Equal("ox1", (string)Call("getwxopenid", ("key", key))["data"]);
        }
        Assert.Equal("此用户未绑定微信号", (string)Call("getwxopenid", ("key", "u-2"))["message"]);
        // getuser takes the lookup field as the parameter name; with none of them it fails.
        foreach (var by in new[] { ("sid", "u-1"), ("sessionkey", "sk1"), ("wxopenid", "ox1"), ("mobile", "13900000002") })
        {
            Assert.Equal("张三", (string)Call("getuser", by)["data"]["name"]);
        }
        Assert.Equal("用户信息获取失败", (string)Call("getuser")["message"]);
    }

    [Fact]
    public void TenantDataIsReadAndTheWhiteListIsKept()
    {
        // The licence gets wepay 1234567, which the AliPayFor whitelist check below is compared
        // against.
        var wkey = Server.Licence(wepay: "1234567").wkey;
        // The first call stores v1; a second call with v2 still returns v1.
        Assert.Equal("v1", (string)Call("setting", ("key", "Demo"), ("value", "v1"))["data"]);
        Assert.Equal("v1", (string)Call("setting", ("key", "Demo"), ("value", "v2"))["data"]);
        // Reading WxPayId when it is not set gives the not-set message.
        Assert.Equal("收款商户（WxPayId）未设置!", (string)Call("setting", ("key", "WxPayId"))["message"]);
        Models.Setting.Set(wkey, "AliPayFor", "999", "");
        Assert.Equal("商户号白名单验证失败，请检查（AliPayFor）参数配置是否正确!", (string)Call("setting", ("key", "AliPayFor"))["message"]);
        Models.Setting.Set(wkey, "AliPayFor", "1234567", "");
        Assert.True((bool)Call("setting", ("key", "AliPayFor"))["success"]);
        // Without a stored label, getlabel fails unless a default is passed. With a default, it
        // returns the default; afterwards it returns 部门 with no default.
        Assert.Equal("not found key", (string)Call("getlabel", ("key", "organ"))["message"]);
        Assert.Equal("部门", (string)Call("getlabel", ("key", "organ"), ("label", "部门"))["data"]);
        Server.Add(new Models.Enum { id = Id(), wkey = wkey, app = "", key = "Sex-M", parent = "Sex", label = "男", sort = 2 },
            new Models.Enum { id = Id(), wkey = wkey, app = "", key = "Sex-F", parent = "Sex", label = "女", sort = 1 },
            new Models.Enum { id = Id(), wkey = wkey, app = "demo", key = "Sex-M", parent = "Sex", label = "男士" },
            new Models.Organ { id = wkey + "01", wkey = wkey, name = "总部", state = 1, sort = 1 },
            new Models.Organ { id = wkey + "02", wkey = wkey, name = "分部", fullname = "第二分部", state = 0, sort = 2 });
        Assert.Equal("部门", (string)Call("getlabel", ("key", "organ"))["data"]);
        // getenum prefers the calling app's row over the shared row with an empty app. Another app
        // falls back to the shared rows, and getenumlist returns 女 (sort 1) before 男 (sort 2).
        Assert.Equal("男士", (string)Call("getenum", ("key", "Sex-M"))["data"]["label"]);
        Assert.Equal("女", (string)http.Json(Server.Signed("getenum", ("app", "other"), ("key", "Sex-F")))["data"]["label"]);
        Assert.Equal("key is not found", (string)Call("getenum", ("key", "Sex-X"))["message"]);
        Assert.Equal(new[] { "女", "男" }, http.Json(Server.Signed("getenumlist", ("app", "other"), ("parent", "Sex")))["data"].Select(e => (string)e["label"]).ToArray());
        Assert.Equal("总部", (string)Call("getorgan", ("id", wkey + "01"))["data"]["fullname"]);
        // A state 0 organ is reported as disabled by getorgan, yet getorganlist without a sid
        // still includes it, listing 02 before 01.
        Assert.Equal("disabled", (string)Call("getorgan", ("id", wkey + "02"))["message"]);
        Assert.Equal("organ is not found", (string)Call("getorgan", ("id", wkey + "03"))["message"]);
        Assert.Equal(new[] { wkey + "02", wkey + "01" }, Call("getorganlist")["data"].Select(o => (string)o["id"]).ToArray());
    }

    [Fact]
    public void WxpushPostsTheTemplateAndMapsWeChatsAnswer()
    {
        var wkey = Server.Licence().wkey;
        // w-1 gets a 28-character id starting with o, w-2 gets "bad", and w-3 gets none.
        var openid = "o" + new string('a', 27);
        Server.Add(new Models.User { id = Id(), wkey = wkey, sid = "w-1", mobile = "13700000001", wxopenid = openid },
            new Models.User { id = Id(), wkey = wkey, sid = "w-2", mobile = "13700000002", wxopenid = "bad" },
            new Models.User { id = Id(), wkey = wkey, sid = "w-3", mobile = "13700000003" });
        // In contents, @@@ separates items and @@ adds a colour. "内容一@@#ff0000@@@内容二" becomes
        // keyword1 coloured #ff0000 and keyword2 内容二, and remark "备注@@00ff00" is coloured #00ff00.
        JToken Push(string sid, string first = "标题", string template = "t1") => Call("wxpush", ("sid", sid), ("first", first), ("template", template), ("contents", "内容一@@#ff0000@@@内容二"), ("remark", "备注@@00ff00"));
        // WxAppId and then WxAppSecret are checked first. Only after that are the recipient, title
        // and template checked, and then the sid.
        Assert.Equal("微信公众号AppId未设置", (string)Push("w-1")["message"]);
        Assert.Equal("微信公众号AppId未设置", (string)Call("wxtoken")["message"]);
        Models.Setting.Set(wkey, "WxAppId", "wxid", "");
        Assert.Equal("微信公众号AppAppSecret未设置", (string)Push("w-1")["message"]);
        Models.Setting.Set(wkey, "WxAppSecret", "wxsecret", "");
        // wxtoken returns the same token that Wlniao.OpenApi.Wx.GetAccessToken gives for the
        // stored id and secret.
        Assert.Equal(Wlniao.OpenApi.Wx.GetAccessToken("wxid", "wxsecret").data, (string)Call("wxtoken")["data"]);
        Assert.Equal("消息接收人未指定", (string)Push("")["message"]);
        Assert.Equal("消息标题未提供", (string)Push("w-1", first: "")["message"]);
        Assert.Equal("消息模板未指定", (string)Push("w-1", template: "")["message"]);
        Assert.Equal("Sid无效", (string)Push("w-9")["message"]);
        // w-3, with no openid, answers 1; w-1 answers 3, and its message is captured under the
        // openid.
        Assert.Equal("1", (string)Push("w-3")["data"]);
        var sent = Push("w-1");
        Assert.Equal("3", (string)sent["data"]);
        var message = Server.Sent(openid);
        Assert.Equal("#ff0000", (string)message["data"]["keyword1"]["color"]);
        Assert.Equal("内容二", (string)message["data"]["keyword2"]["value"]);
        Assert.Equal("#00ff00", (string)message["data"]["remark"]["color"]);
        // w-2 answers 1, and its stored openid "bad" is cleared to an empty string.
        Assert.Equal("1", (string)Push("w-2")["data"]);
        Assert.Equal("", Server.Db().User.Single(u => u.wkey == wkey && u.sid == "w-2").wxopenid);
    }

    [Fact]
    public void TokenServiceAnswersByWkeyOrByLicensedHost()
    {
        var wkey = Server.Licence().wkey;
        // With no account for the tenant, a request with host gets host error, and a request
        // without host gets host missing.
        Assert.Equal("host error", (string)http.Json("/xserver/token?wkey=" + wkey + "&host=h")["message"]);
        Assert.Equal("host missing", (string)http.Json("/xserver/token?wkey=" + wkey)["message"]);
        Server.Add(new Models.Account { id = Id(), wkey = wkey, sid = "t-1" });
        var token = (string)http.Json("/xserver/token?wkey=" + wkey + "&host=h")["data"];
        Assert.Equal(32, token.Length);
        Assert.Equal(token, (string)http.Json("/xserver/token?host=127.0.0.1")["data"]);
    }
}
