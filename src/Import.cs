using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Wlniao;
using Wlniao.IO;

/// <summary>
/// Restores one tenant's rows from "&lt;Type&gt;.table" JSON files under ichange/&lt;wkey&gt;/.
/// rows and table count what the last All() call added.
/// </summary>
public class Import
{
    public int rows;
    public int table;
    private string wkey = "";
    private string path = "";
    private bool change;
    private List<string> read = new List<string>();
    public Import(string wkey, bool change = false)
    {
        this.path = PathTool.Map("ichange", wkey + "/");
        this.wkey = wkey;
        this.change = change;
        this.rows = 0;
        this.table = 0;
    }
	public bool All()
    {
        rows = 0;
        table = 0;
        // Clear and the inserts share one context and one transaction, so if the inserts then
        // fail, nothing is committed and the tenant's old rows and the files stay.
        using Models.MyContext db = new Models.MyContext();
        using var transaction = db.Database.BeginTransaction();
        if (Clear(db))
        {
            try
            {
                Insert<Models.Account>(db);
                Insert<Models.App>(db);
                Insert<Models.AppMenu>(db);
                Insert<Models.Enum>(db);
                Insert<Models.Label>(db);
                Insert<Models.Logs>(db);
                Insert<Models.Organ>(db);
                Insert<Models.Roles>(db);
                Insert<Models.Authority>(db);
                Insert<Models.Permission>(db);
                Insert<Models.OrganRole>(db);
                Insert<Models.Setting>(db);
                Insert<Models.User>(db);
                // All inserts are written in this one SaveChanges; the files read are deleted
                // only once it is committed.
                db.SaveChanges();
                transaction.Commit();
                read.ForEach(File.Delete);
                Console.WriteLine("Import table:" + table + " rows:" + rows);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Import Exception:" + e.Message);
            }
        }
        return false;
    }
    /// <summary>
    /// Any exception gives false, and All then inserts nothing.
    /// </summary>
    public bool Clear(Models.MyContext db)
	{
        try
		{
            db.RemoveRange(db.Account.Where(a => a.wkey == wkey));
            db.RemoveRange(db.App.Where(a => a.wkey == wkey));
            db.RemoveRange(db.AppMenu.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Enum.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Label.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Logs.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Organ.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Roles.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Permission.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Authority.Where(a => a.wkey == wkey));
            db.RemoveRange(db.OrganRole.Where(a => a.wkey == wkey));
            db.RemoveRange(db.Setting.Where(a => a.wkey == wkey));
            db.RemoveRange(db.User.Where(a => a.wkey == wkey));
			db.SaveChanges();
			return true;
		}
		catch
		{
			return false;
		}
	}
	/// <summary>
	/// A missing file adds nothing. An empty file is to be deleted but not counted. A file holding an
	/// empty list counts as a table with zero rows.
	/// </summary>
	public void Insert<T>(Models.MyContext db) where T : class
    {
        string f = path + typeof(T).Name + ".table";
        if (File.Exists(f))
        {
            string s = FileEx.Read(f);
            if (!string.IsNullOrEmpty(s))
            {
                table++;
                List<T> datas = JsonConvert.DeserializeObject<List<T>>(s);
                if(datas.Count>0)
				{
                    // With change set, every row's wkey is overwritten with this tenant's, so rows
                    // exported under another key are stored under this one.
                    if(change)
					{
                        foreach (var data in datas)
                        {
                            Wlniao.Runtime.Reflection.SetPropertyValue(data, "wkey", wkey);
                        }
                    }
                    db.AddRange(datas);
                    rows += datas.Count;
                }
			}
            // The file is deleted once the import is committed, whether or not it held rows, so a
            // repeated import finds nothing to add.
            read.Add(f);
		}
    }
}
