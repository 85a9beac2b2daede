/*
 * Checks that the started server has storage the models can use: a setting written through
 * Models.Setting.Set reads back through Get, and an AppMenu row saved in one context is found from
 * a new one. It also checks that an unlicensed host is refused by /app/check.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void StartMigratesTheTablesTheModelsReadAndWrite()
    {
        var wkey = Server.Licence().wkey;
        Assert.True(Models.Setting.Set(wkey, "OrganName", "测试机构", "").success);
        Assert.Equal("测试机构", Models.Setting.Get(wkey, "OrganName", "", Server.Db()));
        using (var db = Server.Db())
        {
            db.Add(new Models.AppMenu { id = Models.MyContext.NewId(), wkey = wkey, app = "a", code = "m", authority = "Biz_User" });
            db.SaveChanges();
        }
        Assert.Equal("Biz_User", Server.Db().AppMenu.Single(a => a.wkey == wkey).authority);
    }

    [Fact]
    public void AnUnlicensedDomainGetsTheLicenceRefusal()
    {
        var answer = Server.Client("unlicensed.example").Json("/app/check?app=x");
        Assert.False((bool)answer["success"]);
        Assert.Equal("404 您正在访问的页面无效!", (string)answer["message"]);
    }
}
