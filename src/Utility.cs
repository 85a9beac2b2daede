/*
 * Maps organization codes to display names, levels and child code lengths, and builds OEM asset
 * paths. Organ ids are hierarchical prefixes: two characters for the top level, four and six for
 * the next two, then three more per level. OrganPath joins ancestor names by prefix lookups,
 * OrganLevel turns a length into a depth, and OrganChildLength gives a child's id length.
 * OemAssets picks a server or local path by the "wln" setting.
 */
using System.Linq;
using Models;
using Wlniao;

public class Utility
{
    /// <summary>
    /// Read once when the class is first used; only the exact string "true" selects the server
    /// paths.
    /// </summary>
    internal static bool WlnServer = Config.GetSetting("wln") == "true";
    private const string OemUrl = "http://assets.example/oem/";
    /// <summary>
    /// 从服务器上获取一个资源文件
    /// </summary>
    public static string OemAssets(string name, string oem, string ext = ".png")
    {
        // On the server the ext argument is not used, and a non-empty oem is appended as a
        // sub-path after the name.
        if (WlnServer)
        {
            if (string.IsNullOrEmpty(oem))
            {
                return OemUrl + name;
            }
            else
            {
                return OemUrl + name + "/" + oem;
            }
        }
        else
		{
            return "/oem/" + name + ext;
		}
    }
    /// <summary>
    /// Names are concatenated root first with no separator, and an ancestor not found for this wkey
    /// is skipped.
    /// </summary>
    public static string OrganPath(string wkey, string organ)
    {
        using MyContext db = new MyContext();
        if (string.IsNullOrEmpty(organ))
        {
            return "";
        }
        else if (organ.Length == 2)
        {
            var o1 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 2)).FirstOrDefault();
            if (o1 != null)
            {
                return o1.name;
            }
            else
            {
                return "";
            }
        }
        else if (organ.Length == 4)
        {
            var o1 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 2)).FirstOrDefault();
            var o2 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 4)).FirstOrDefault();
            string r = "";
            if (o1 != null) { r += o1.name; }
            if (o2 != null) { r += o2.name; }
            return r;
        }
        else if (organ.Length == 6)
        {
            var o1 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 2)).FirstOrDefault();
            var o2 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 4)).FirstOrDefault();
            var o3 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, 6)).FirstOrDefault();
            string r = "";
            if (o1 != null) { r += o1.name; }
            if (o2 != null) { r += o2.name; }
            if (o3 != null) { r += o3.name; }
            return r;
        }
        else if (organ.Length % 3 == 0)
        {
            // Covers lengths 9, 12 and so on. For "010203004" it looks up "01", "0102", "010203"
            // and "010203004". Other lengths, such as 8, give "".
            string r = "";
            foreach (int n in new[] { 2, 4, 6 })
            {
                var o = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, n)).FirstOrDefault();
                if (o != null) { r += o.name; }
            }
            for (int i = 9; i <= organ.Length; i += 3)
            {
                Organ o1 = db.Organ.Where(a => a.wkey == wkey && a.id == organ.Substring(0, i)).FirstOrDefault();
                if(o1 != null){ r += o1.name;}
            }
            return r;
        }
        else
        {
            return "";
        }
    }
    public static int OrganLevel(string organ)
    {
        if (string.IsNullOrEmpty(organ))
        {
            return 0;
        }
        else if (organ.Length == 2)
        {
            return 1;
        }
        else if (organ.Length == 4)
        {
            return 2;
        }
        else if (organ.Length == 6)
        {
            return 3;
        }
        else
        {
            // Length 9 gives level 4, and 12 gives 5.
            return 3 + (organ.Length - 6) / 3;
        }
    }
    public static int OrganChildLength(string organ)
    {
        if (string.IsNullOrEmpty(organ))
        {
            return 2;
        }
        else if (organ.Length == 2)
        {
            return 4;
        }
        else if (organ.Length == 4)
        {
            return 6;
        }
        else
        {
            // From six characters on, each level adds three, so 6 gives 9 and 9 gives 12.
            return 3 + organ.Length;
        }
    }
}
