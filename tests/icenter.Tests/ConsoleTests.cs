/*
 * Drives the admin console over HTTP: each test gets a licence created with organ and user set to
 * 3. It also seeds the Manager, Member and Clerk roles, an admin account and a clerk account, and
 * signs the shared client in as admin through the login form. Screens under /system are then
 * fetched as pages, or posted to with a do operation. Answers are checked by message, result, data
 * or rows, and sometimes against the database.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

public class ConsoleTests
{
    /// <summary>
    /// Comma-framed list of rights given to Manager, so the admin may use every screen tested here.
    /// </summary>
    const string Rights = ",Biz_User,System_Organ,System_Account,System_Permission,System_RoleRight,System_Apps,System_Enums,System_Setting,System_Super,";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own licence, tenant key,
    /// client and admin sid.
    /// </summary>
    readonly Wlniao.i.wKey licence = Server.Licence(organ: 3, user: 3);
    readonly string wkey;
    readonly HttpClient http = Server.Client();
    readonly string admin = Wlniao.OpenApi.Sid.Get("admin-" + Guid.NewGuid());

    public ConsoleTests()
    {
        wkey = licence.wkey;
        // Both accounts use the password pw, hashed with Md5Encryptor32 and 5. Member grants only
        // Biz_X, and Clerk has type 1.
        Server.Add(new Models.Roles { id = Id(), wkey = wkey, code = "Manager", name = "管理员", permission = Rights },
            new Models.Roles { id = Id(), wkey = wkey, code = "Member", name = "成员", permission = ",Biz_X," },
            new Models.Roles { id = Id(), wkey = wkey, code = "Clerk", name = "职员", type = 1, permission = ",Org_View," },
            new Models.Account { id = Id(), wkey = wkey, sid = admin, account = "admin", password = Wlniao.Encryptor.Md5Encryptor32("pw", 5), role = "Manager", state = 1 },
            new Models.Account { id = Id(), wkey = wkey, sid = "clerk-" + wkey, account = "clerk", password = Wlniao.Encryptor.Md5Encryptor32("pw", 5), role = "Member", state = 1 });
        // Each test starts with the shared client signed in as admin.
        SignIn(http, "admin", "pw");
    }
    static string Id() => Models.MyContext.NewId();
    /// <summary>
    /// Returns the redirect target after a successful sign-in. Otherwise it returns the
    /// HTML-decoded page, so the error text can be searched.
    /// </summary>
    static string SignIn(HttpClient client, string account, string password)
    {
        var answer = client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["account"] = account, ["password"] = password })).Result;
        return answer.StatusCode == HttpStatusCode.Redirect ? answer.Headers.Location.OriginalString : WebUtility.HtmlDecode(answer.Content.ReadAsStringAsync().Result);
    }
    /// <summary>
    /// Example: Do("organs", "set", ...) posts the form to /system/organs?do=set.
    /// </summary>
    JToken Do(string screen, string op, params (string, string)[] form) => http.Post("/system/" + screen + "?do=" + op, form);
    static string Message(JToken answer) => (string)answer["message"];
    string Page(string screen) => http.Text("/system/" + screen);

    [Fact]
    public void SignInOpensTheHomeWithTheMenusTheAccountMayUse()
    {
        var guest = Server.Client();
        // An anonymous request for / is redirected to /login.
        Assert.Equal("/login", guest.GetAsync("/").Result.Headers.Location.OriginalString);
        // An empty account is checked before an empty password, then an unknown account, then a
        // wrong password.
        Assert.Contains("请填写登录账号", SignIn(guest, "", "pw"));
        Assert.Contains("请填写账号密码", SignIn(guest, "admin", ""));
        Assert.Contains("无效的用户名", SignIn(guest, "nobody", "pw"));
        Assert.Contains("您输入的密码错误", SignIn(guest, "admin", "bad"));
        Server.Add(new Models.Account { id = Id(), wkey = wkey, sid = "off-" + wkey, account = "off", password = Wlniao.Encryptor.Md5Encryptor32("pw", 5), state = 0 },
            new Models.AppMenu { id = Id(), wkey = wkey, app = "demo", code = "m1", name = "订单菜单", link = "/orders", authority = "Biz_User" },
            new Models.AppMenu { id = Id(), wkey = wkey, app = "demo", code = "m2", name = "隐藏菜单", link = "", authority = "Biz_Hidden" },
            new Models.AppMenu { id = Id(), wkey = wkey, app = "demo", code = "m3", name = "无链接菜单", link = null, authority = "" });
        // A correct password on a state 0 account gives the account-disabled message.
        Assert.Contains("您当前登录的账号已被停用，请与系统管理员联系", SignIn(guest, "off", "pw"));
        // A password of exactly 32 characters still signs in and redirects to /.
        var long32 = "abcdefghijklmnopqrstuvwxyz012345";
        Server.Add(new Models.Account { id = Id(), wkey = wkey, sid = "long-" + wkey, account = "long", password = Wlniao.Encryptor.Md5Encryptor32(long32, 5), state = 1 });
        Assert.Equal("/", SignIn(Server.Client(), "long", long32));
        // The admin home shows menus whose authority the admin holds or that have none. Links are
        // /app plus the menu link: "/orders" gives /demo/orders, and a null link gives /demo/.
        var home = http.Text("/");
        Assert.Contains("/system/account", home);
        Assert.Contains("<a href=\"/demo/orders\">订单菜单</a>", home);
        Assert.Contains("<a href=\"/demo/\">无链接菜单</a>", home);
        Assert.DoesNotContain("隐藏菜单", home);
    }

    [Fact]
    public void AnAccountWithoutTheRightGetsNoRight()
    {
        var clerk = Server.Client();
        Assert.Equal("/", SignIn(clerk, "clerk", "pw"));
        // clerk's Member role grants only Biz_X, so every listed screen answers with the no-right
        // message.
        foreach (var screen in new[] { "user", "organs", "account", "permission", "role", "authority", "apps", "labels", "enums", "setting", "settings" })
        {
            Assert.Contains("您没有访问此功能的权限", clerk.Text("/system/" + screen + "?do=list"));
        }
        // Naming the clerk in SuperId opens the screens to it.
        Models.Setting.Set(wkey, "SuperId", "clerk-" + wkey, "");
        Assert.Contains("业务用户", clerk.Text("/system/user"));
    }

    [Fact]
    public void UserListsTheTenantsUsers()
    {
        Server.Add(new Models.User { id = Id(), wkey = wkey, sid = "u-" + wkey, mobile = "13500000001", name = "李四" });
        Assert.Contains("业务用户", Page("user"));
        Assert.Equal("李四", (string)http.Json("/system/user?do=list")["rows"][0]["name"]);
    }

    [Fact]
    public void OrgansNumberEachLevelAndKeepTheLicenceLimit()
    {
        // New organ ids are the tenant key plus three digits per level. 一部 becomes 001, 二部 becomes
        // 002, and 一部一组 under 001 becomes 001001.
        Assert.Contains("机构管理", Page("organs"));
        Assert.True((bool)Do("organs", "set", ("name", "一部"), ("state", "true"))["result"]);
        Assert.True((bool)Do("organs", "set", ("name", "二部"), ("state", "true"))["result"]);
        Assert.True((bool)Do("organs", "set", ("name", "一部一组"), ("state", "true"), ("parent", wkey + "001"))["result"]);
        // With three enabled organs the licence is full, so 三部 is refused. Saving 二部 without state
        // disables it and frees a place.
        Assert.Equal("提交失败，您启用的机构数量已达到授权上限", Message(Do("organs", "set", ("name", "三部"))));
        Assert.True((bool)Do("organs", "set", ("id", wkey + "002"), ("name", "二部"))["result"]);
        Assert.True((bool)Do("organs", "set", ("name", "三部"), ("state", "true"))["result"]);
        // Re-enabling 二部 while three are enabled is refused, but renaming it without state
        // succeeds.
        Assert.Equal("提交失败，您启用的机构数量已达到授权上限", Message(Do("organs", "set", ("id", wkey + "002"), ("name", "二部"), ("state", "true"))));
        Assert.True((bool)Do("organs", "set", ("id", wkey + "002"), ("name", "二部改"), ("fullname", "第二部"))["result"]);
        Assert.Equal(new[] { wkey + "001", wkey + "002", wkey + "003" }, http.Json("/system/organs?do=pager")["rows"].Select(r => (string)r["id"]).OrderBy(i => i));
        Assert.Equal("第二部", (string)Do("organs", "get", ("id", wkey + "002"))["data"]["fullname"]);
        Assert.Equal("一部一组", (string)http.Json("/system/organs?do=pager&parent=" + wkey + "001")["rows"][0]["name"]);
        Server.Add(new Models.OrganRole { id = Id(), wkey = wkey, sid = admin, organ = wkey + "001", role = "Clerk" });
        // Deleting 002 gives the invalid-organ message, while 001001 is deleted.
        Assert.Equal("要删除的机构无效", Message(Do("organs", "del", ("id", wkey + "002"))));
        Assert.True((bool)Do("organs", "del", ("id", wkey + "001001"))["result"]);
        // After the delete, 一部一组 is added again under 001, and its children 甲 and 乙 get 001001001
        // and 001001002.
        foreach (var (name, parent) in new[] { ("一部一组", wkey + "001"), ("甲", wkey + "001001"), ("乙", wkey + "001001") })
        {
            Assert.True((bool)Do("organs", "set", ("name", name), ("parent", parent))["result"]);
        }
        Assert.Equal(new[] { wkey + "001001001", wkey + "001001002" }, http.Json("/system/organs?do=pager&parent=" + wkey + "001001")["rows"].Select(r => (string)r["id"]).OrderBy(i => i));
    }

    [Fact]
    public void AccountsKeepTheUserLimitAndTheirGuards()
    {
        // The account page shows the licensed user count of 3.
        Assert.Contains("3账号", Page("account"));
        Assert.Equal("成员", (string)http.Json("/system/account?do=roles").Single(r => (string)r["value"] == "Member")["label"]);
        Assert.Equal("登录账号“clerk”已存在", Message(Do("account", "set", ("account", "clerk"), ("name", "重复"), ("role", "Member"), ("state", "true"))));
        var sid = (string)Do("account", "set", ("account", "new1"), ("name", "新人"), ("role", "Member"), ("state", "true"))["data"];
        // admin, clerk and new1 make three accounts, so new2 is refused.
        Assert.Equal("系统当前共3个用户，已超过授权数量，请购买新的授权", Message(Do("account", "set", ("account", "new2"), ("name", "新人"), ("role", "Member"), ("state", "true"))));
        // Saving an account without state is refused for the signed-in admin and for the SuperId
        // account.
        Assert.Equal("禁止停用当前登录的用户", Message(Do("account", "set", ("sid", admin), ("account", "admin"), ("name", "管理"), ("role", "Manager"))));
        Models.Setting.Set(wkey, "SuperId", sid, "");
        Assert.Equal("禁止停用系统管理员用户", Message(Do("account", "set", ("sid", sid), ("account", "new1"), ("name", "新人"), ("role", "Member"))));
        // Renaming new1 to new9 succeeds and is logged as 编辑用户【new1 >>> new9】.
        Assert.Equal("用户保存成功", Message(Do("account", "set", ("sid", sid), ("account", "new9"), ("name", "改名"), ("role", "Member"), ("state", "true"))));
        Assert.Equal("new9", (string)Do("account", "get", ("sid", sid))["data"]["account"]);
        Assert.Contains("成员", http.Json("/system/account?do=list")["rows"].Select(r => (string)r["role"]));
        // Deleting is refused for the signed-in account and the SuperId account, and allowed for
        // clerk.
        Assert.Equal("不能删除当前登录的用户", Message(Do("account", "del", ("sid", admin))));
        Assert.Equal("不能删除系统管理员用户", Message(Do("account", "del", ("sid", sid))));
        Assert.Equal("删除成功", Message(Do("account", "del", ("sid", "clerk-" + wkey))));
        var logs = Server.Db().Logs.Where(l => l.wkey == wkey).Select(l => l.comments).ToList();
        Assert.Contains("编辑用户【new1 >>> new9】", logs);
        Assert.Contains("删除用户【clerk】", logs);
    }

    [Fact]
    public void PermissionOverridesToggleAgainstTheRoleDefault()
    {
        var clerk = "clerk-" + wkey;
        Server.Add(new Models.Organ { id = wkey + "001", wkey = wkey, name = "一部", state = 1 },
            new Models.Authority { id = Id(), wkey = wkey, app = "system", code = "Biz_X", name = "X", type = 0 });
        // Without sid, the page asks for an account first.
        Assert.Contains("请先选择一个用户账号", Page("permission"));
        Assert.Contains("权限管理", http.Text("/system/permission?sid=" + clerk));
        // Only Clerk, the type 1 role, is offered as an organ role.
        Assert.Equal("Clerk", (string)http.Json("/system/permission?do=roles").Single()["value"]);
        JToken Perm(string op, params (string, string)[] form) => http.Post("/system/permission?do=" + op + "&sid=" + clerk, form);
        // The first change on Biz_X, which Member grants, writes a state 0 row. A second change
        // flips it to state 1, and remove deletes the row so the role default shows again.
        Assert.Equal("操作成功", Message(Perm("change", ("code", "Biz_X"))));
        bool? State() => Server.Db().Permission.Where(p => p.wkey == wkey && p.sid == clerk).Select(p => (bool?)(p.state > 0)).SingleOrDefault();
        Assert.False(State());
        Assert.False((bool)Perm("authority")["rows"][0]["state"]);
        Perm("change", ("code", "Biz_X"));
        Assert.True(State());
        Assert.Equal("操作成功", Message(Perm("remove", ("code", "Biz_X"))));
        Assert.Null(State());
        Assert.True((bool)Perm("authority")["rows"][0]["state"]);
        // setrole with a role assigns Clerk in organ 001; without a role it clears the assignment
        // and rolename shows -.
        Assert.Equal("提交成功，操作已保存", Message(Perm("setrole", ("role", "Clerk"), ("organ", wkey + "001"))));
        Assert.Equal("职员", (string)Perm("organs")[0]["rolename"]);
        Perm("setrole", ("organ", wkey + "001"));
        Assert.Equal("-", (string)Perm("organs")[0]["rolename"]);
    }

    [Fact]
    public void RolesToggleTheirAuthoritiesAndKeepTheirGuards()
    {
        Server.Add(new Models.Authority { id = Id(), wkey = wkey, app = "system", code = "BizY", name = "Y", type = 0 });
        Assert.Contains("角色管理", Page("role"));
        // A code containing a hyphen is rejected.
        Assert.Equal("角色编码格式错误", Message(Do("role", "set", ("code", "a-b"), ("name", "x"))));
        Assert.Equal("角色保存成功", Message(Do("role", "set", ("code", "Sales"), ("name", "销售"))));
        Assert.Equal("角色编码已存在，请重新填写", Message(Do("role", "set", ("code", "Sales"), ("name", "销售"))));
        // editcode names the existing role to update instead of adding a new one.
        Do("role", "set", ("code", "Sales"), ("name", "销售部"), ("editcode", "Sales"));
        Assert.Equal("销售部", (string)Do("role", "get", ("code", "Sales"))["data"]["name"]);
        Assert.Contains("销售部", http.Json("/system/role?do=list")["rows"].Select(r => (string)r["name"]));
        // setauthority toggles. The first call adds BizY; the second removes it and leaves the
        // permission as a single comma.
        Do("role", "setauthority", ("code", "Sales"), ("authority", "BizY"));
        Assert.True((bool)Do("role", "authority", ("code", "Sales"))["rows"][0]["status"]);
        Do("role", "setauthority", ("code", "Sales"), ("authority", "BizY"));
        Assert.Equal(",", Server.Db().Roles.Single(r => r.wkey == wkey && r.code == "Sales").permission);
        // Manager cannot be deleted.
        Assert.Equal("禁止删除内置的系统角色", Message(Do("role", "del", ("code", "Manager"))));
        Do("account", "set", ("account", "s1"), ("name", "销售员"), ("role", "Sales"), ("state", "true"));
        // A role used by an account cannot be deleted; Clerk, used by none, can.
        Assert.Equal("所选角色有授权用户，请先移除相关用户", Message(Do("role", "del", ("code", "Sales"))));
        Assert.Equal("删除成功", Message(Do("role", "del", ("code", "Clerk"))));
    }

    [Fact]
    public void AuthoritiesAreSetListedAndDeleted()
    {
        Assert.Contains("权限点管理", Page("authority"));
        Assert.Equal("权限点保存成功", Message(Do("authority", "set", ("code", "BizZ"), ("name", "Z"), ("app", "system"))));
        // Reusing a code without editcode is refused.
        Assert.Equal("权限编码已存在，请重新填写", Message(Do("authority", "set", ("code", "BizZ"), ("name", "Z"))));
        Do("authority", "set", ("code", "BizZ"), ("name", "Z2"), ("editcode", "BizZ"), ("app", "system"));
        Assert.Equal("Z2", (string)Do("authority", "get", ("code", "BizZ"))["data"]["name"]);
        // app system is listed under its display name 系统功能.
        Assert.Equal("系统功能", (string)http.Json("/system/authority?do=list&app=system")["rows"].Single()["app"]);
        // While Member holds BizZ it cannot be deleted; a second setauthority revokes it, and the
        // delete then succeeds.
        Do("role", "setauthority", ("code", "Member"), ("authority", "BizZ"));
        Assert.Equal("所选权限点已有授权角色 ，请先移除相关授权", Message(Do("authority", "del", ("code", "BizZ"))));
        Do("role", "setauthority", ("code", "Member"), ("authority", "BizZ"));
        Assert.Equal("操作成功，权限点已删除", Message(Do("authority", "del", ("code", "BizZ"))));
    }

    [Fact]
    public void AppsAreToggledAndRemoved()
    {
        Server.Add(new Models.App { id = Id(), wkey = wkey, app = "demo", name = "演示", host = "demo.example", sort = 2 },
            new Models.AppMenu { id = Id(), wkey = wkey, app = "demo", code = "m", authority = "" });
        Assert.Contains("应用管理", Page("apps"));
        // The filters list system first, then the registered app.
        Assert.Equal(new[] { "system", "demo" }, http.Json("/system/apps?do=filters").Select(f => (string)f["key"]));
        // https and state toggle: https goes to 1, and state turns sort 2 into -2.
        Assert.Equal("应用信息更新成功", Message(Do("apps", "https", ("app", "demo"))));
        Do("apps", "state", ("app", "demo"));
        var row = http.Json("/system/apps?do=pager")["rows"].Single();
        Assert.Equal(1, (int)row["https"]);
        Assert.Equal(-2, (int)row["sort"]);
        // Removing the app also removes its menus.
        Assert.Equal("应用已移除，如需再次使用请重新注册", Message(Do("apps", "del", ("app", "demo"))));
        Assert.False(Server.Db().AppMenu.Any(m => m.wkey == wkey));
    }

    [Fact]
    public void LabelsAreRenamed()
    {
        Server.Add(new Models.Label { id = Id(), wkey = wkey, key = "organ", label = "机构" });
        Assert.Contains("标签名管理", Page("labels"));
        // An unknown key gives the invalid-value message.
        Assert.Equal("要设置的值无效", Message(Do("labels", "update", ("key", "none"), ("label", "x"))));
        Assert.Equal("提交成功，标签名称已更新", Message(Do("labels", "update", ("key", "organ"), ("label", "部门"))));
        Assert.Equal("部门", (string)http.Json("/system/labels?do=pager")["rows"].Single()["label"]);
    }

    [Fact]
    public void EnumsRenameTheirChildrensParent()
    {
        Assert.Contains("数据字段管理", Page("enums"));
        // set returns the new enum's id.
        var color = (string)Do("enums", "set", ("key", "Color"), ("label", "颜色"))["data"];
        var red = (string)Do("enums", "set", ("key", "Red"), ("label", "红"), ("parent", "Color"), ("sort", "5"))["data"];
        Assert.Equal("Key值已存在，请修改后再提交", Message(Do("enums", "set", ("key", "Red"), ("label", "红"), ("parent", "Color"))));
        Assert.Equal("Red", (string)Do("enums", "get", ("id", red))["data"]["key"]);
        // Renaming Color to Colour keeps its child: the tree under Colour holds 红 with sort 5.
        Do("enums", "set", ("id", color), ("key", "Colour"), ("label", "颜色"));
        var tree = http.Json("/system/enums?do=tree&parent=Colour").Single();
        Assert.Equal("红", (string)tree["label"]);
        Assert.Equal(5, (int)tree["sort"]);
        // At the top level, the first node's only child is 颜色.
        Assert.Equal("颜色", (string)http.Json("/system/enums?do=tree")[0]["children"].Single()["label"]);
        Assert.Equal("提交成功，记录已删除", Message(Do("enums", "del", ("id", red))));
    }

    [Fact]
    public void SettingsAreSetAndRead()
    {
        Models.Setting.Set(wkey, "OrganName", "测试机构", "");
        Assert.Contains("测试机构", Page("setting"));
        Assert.True((bool)Do("setting", "set", ("key", "SystemName"), ("value", "中心"))["success"]);
        // get answers with the bare value, not an object.
        Assert.Equal("中心", (string)Do("setting", "get", ("key", "SystemName")));
        Assert.Contains(wkey, Page("settings"));
        // update without a value is refused.
        Assert.Equal("请填写标签名称", Message(Do("settings", "update", ("key", "SystemName"))));
        Do("settings", "update", ("key", "SystemName"), ("value", "新中心"));
        Assert.Equal("新中心", (string)http.Json("/system/settings?do=pager")["rows"].Single(r => (string)r["key"] == "SystemName")["value"]);
        // pinyin returns the romanised string in message: 中国 gives zhongguo.
        Assert.Equal("zhongguo", Message(http.Json("/system/helper?do=pinyin&str=中国")));
    }
}
