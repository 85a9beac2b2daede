/*
 * Covers the program's site-level behaviour: the "import" command, which loads per-tenant JSON
 * table files from an ichange folder; the fixed text, script and app-redirect routes; and the
 * organ-id helpers in Utility. Write creates the table files that the import command reads. Each
 * test takes its tenant key from Server.Licence and reaches the database through Server.Db or the
 * HTTP host through Server.Client. The import tests share the ichange directory on disk, so the
 * first one deletes the tenant's folder when it finishes.
 */
using System.Net;
using Xunit;

public class SiteTests
{
    /// <summary>
    /// Creates the tenant folder if needed and overwrites "&lt;type&gt;.table", so a file's name
    /// picks the table its rows go into.
    /// </summary>
    static void Write(string wkey, string type, string json)
    {
        Directory.CreateDirectory("ichange/" + wkey);
        File.WriteAllText("ichange/" + wkey + "/" + type + ".table", json);
    }

    [Fact]
    public void ImportRestoresTheTenantsTablesFromItsFiles()
    {
        var wkey = Server.Licence().wkey;
        // This row exists before the import; the later assertion that only OrganName remains shows
        // the import replaces the tenant's old Setting rows instead of merging with them.
        Models.Setting.Set(wkey, "Old", "old", "");
        Write(wkey, "Setting", "[{\"id\":\"" + wkey + "-s\",\"wkey\":\"" + wkey + "\",\"key\":\"OrganName\",\"value\":\"导入机构\"}]");
        Write(wkey, "Roles", "[{\"id\":\"" + wkey + "-r\",\"wkey\":\"" + wkey + "\",\"code\":\"Manager\",\"name\":\"管理员\",\"permission\":\",System,\"}]");
        // Four files are written, but the expected summary counts three tables and two rows: one
        // of the two empty files is not counted, and the rows are the single objects from Setting
        // and Roles.
        Write(wkey, "Label", "");
        Write(wkey, "Logs", "[]");
        var output = new StringWriter();
        var console = Console.Out;
        // Main prints its summary to the console, so output is captured here; the finally restores
        // the real writer even if the import throws.
        Console.SetOut(output);
        try { Program.Main(new[] { "import", wkey }); } finally { Console.SetOut(console); }
        Assert.Contains("Import table:3 rows:2", output.ToString());
        var db = Server.Db();
        Assert.Equal(new[] { "OrganName" }, db.Setting.Where(a => a.wkey == wkey).Select(a => a.key).ToArray());
        Assert.Equal("管理员", db.Roles.Single(a => a.wkey == wkey).name);
        // After a successful import the folder is empty, so consumed files are removed.
        Assert.Empty(Directory.GetFiles("ichange/" + wkey));
        Write(wkey, "Roles", "[]");
        // Both Setting rows share one id, so this import is expected to fail: the Roles row from
        // the first import must survive the empty Roles file, and both files must stay in the
        // folder.
        Write(wkey, "Setting", "[{\"id\":\"" + wkey + "-s\",\"wkey\":\"" + wkey + "\",\"key\":\"A\"},{\"id\":\"" + wkey + "-s\",\"wkey\":\"" + wkey + "\",\"key\":\"B\"}]");
        Program.Main(new[] { "import", wkey });
        Assert.Equal("管理员", Server.Db().Roles.Single(a => a.wkey == wkey).name);
        Assert.Equal(2, Directory.GetFiles("ichange/" + wkey).Length);
        // Removes the leftover files so a later run starts with an empty folder.
        Directory.Delete("ichange/" + wkey, true);
    }

    [Fact]
    public void ImportWithChangeStoresEveryRowUnderTheGivenWkey()
    {
        var wkey = Server.Licence().wkey;
        // The row carries wkey "other"; with the "change" argument the assertion expects it stored
        // under the test tenant's key instead.
        Write(wkey, "Account", "[{\"id\":\"" + wkey + "-a\",\"wkey\":\"other\",\"sid\":\"" + wkey + "-sid\",\"account\":\"admin\"}]");
        Program.Main(new[] { "import", wkey, "change" });
        Assert.Equal("admin", Server.Db().Account.Single(a => a.wkey == wkey).account);
    }

    [Fact]
    public void VerifyFilesJsapiAndAppLinksAnswer()
    {
        var wkey = Server.Licence().wkey;
        var http = Server.Client();
        // The .txt route serves a setting whose key equals the requested name, ".txt" included;
        // "Token" has no such key, so /Token.txt is a 404 just like an unknown name.
        Models.Setting.Set(wkey, "MP_verify_abc.txt", "abc123", "");
        Models.Setting.Set(wkey, "Token", "secret", "");
        Assert.Equal("abc123", http.Text("/MP_verify_abc.txt"));
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/Token.txt").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/none.txt").Result.StatusCode);
        Assert.Contains("/ucenter?callback=", http.Text("/jsapi.js"));
        using (var db = Server.Db())
        {
            // For a registered app name, the rest of the path goes onto its host (https because
            // https is 1), and ihost is put first in the query. For example, /demo/item?id=5&x=6
            // becomes host/item?ihost=…&id=5&x=6.
            db.Add(new Models.App { id = Models.MyContext.NewId(), wkey = wkey, app = "demo", host = "demo.example", https = 1 });
            db.SaveChanges();
        }
        Assert.Equal("https://demo.example?ihost=127.0.0.1", http.GetAsync("/demo").Result.Headers.Location.OriginalString);
        Assert.Equal("https://demo.example/a/b?ihost=127.0.0.1", http.GetAsync("/demo/a/b").Result.Headers.Location.OriginalString);
        Assert.Equal("https://demo.example/a?ihost=127.0.0.1", http.GetAsync("/demo/a").Result.Headers.Location.OriginalString);
        Assert.Equal("https://demo.example/item?ihost=127.0.0.1&id=5&x=6", http.GetAsync("/demo/item?id=5&x=6").Result.Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/nothere").Result.StatusCode);
        // An unlicensed host gets the 404 text as the body, even for the script route.
        Assert.Equal("404 您正在访问的页面无效!", Server.Client("unlicensed.example").Text("/jsapi.js"));
    }

    [Fact]
    public void UtilityFollowsTheOrganIdLevels()
    {
        // The first three levels take two characters each and deeper levels take three, so
        // "010203004" is 2+2+2+3, level 4. A child id is 2, 4, 6, 9 or 12 characters long
        // depending on its parent's length.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, new[] { "", "01", "0102", "010203", "010203004", "010203004005" }.Select(Utility.OrganLevel));
        Assert.Equal(new[] { 2, 4, 6, 9, 12 }, new[] { "", "01", "0102", "010203", "010203004" }.Select(Utility.OrganChildLength));
        var wkey = Server.Licence().wkey;
        var ids = new List<string> { "91", "9192", "919293", "919293004" };
        using (var db = Server.Db())
        {
            // Deletes rows left from earlier runs so the fixed ids can be added again.
            db.RemoveRange(db.Organ.Where(a => ids.Contains(a.id)));
            db.AddRange(ids.Select((id, i) => new Models.Organ { id = id, wkey = wkey, name = "级" + i }));
            db.SaveChanges();
        }
        // The path joins the names of every prefix at a level boundary: 91, 9192, 919293,
        // 919293004. "91929" ends mid-level, so the expected result is empty.
        Assert.Equal("级0级1级2级3", Utility.OrganPath(wkey, "919293004"));
        Assert.Equal("级0级1", Utility.OrganPath(wkey, "9192"));
        Assert.Equal("", Utility.OrganPath(wkey, "91929"));
        // The second argument does not appear in the expected path.
        Assert.Equal("/oem/logo.png", Utility.OemAssets("logo", "x"));
    }
}
