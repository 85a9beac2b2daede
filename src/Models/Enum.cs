/*
 * Stores enumeration items per wkey, each with a key, a label and an optional app. Items form a
 * tree through the parent field, which Add derives from the key. Add upserts items that have no
 * app. GetName resolves a key to its label, falling back across apps. GetList returns the active
 * children of a parent in sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
namespace Models
{
    public class Enum
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        [Required()]
        [StringLength(50)]
        public string app { get; set; }
        [Required()]
        [StringLength(50)]
        public string key { get; set; }
        [Required()]
        [StringLength(50)]
        public string label { get; set; }
        [StringLength(50)]
        public string parent { get; set; }
        [StringLength(300)]
        public string description { get; set; }
        public int sort { get; set; }
        /// <summary>
        /// Add sets 1 on insert and resets it to 1 on update; GetName prefers the row with the
        /// highest state, and GetList returns only rows with state 1.
        /// </summary>
        public int state { get; set; }
        public int system { get; set; }

        /// <summary>
        /// 执行添加
        /// </summary>
        internal static string Add(string wkey, string key, string label, MyContext db = null)
        {
            return Add(wkey, key, label, "", db);
        }
        /// <summary>
        /// 执行添加
        /// </summary>
        internal static string Add(string wkey, string key, string label, string description, MyContext db = null)
        {
            bool isSubmit = false;
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            // Only items with a null or empty app are matched, so Add always works on the app-less
            // set of items.
            Enum en = db.Enum.Where(a => a.wkey == wkey && a.key == key && string.IsNullOrEmpty(a.app)).FirstOrDefault();
            if (en == null)
            {
                // New items get state 1 and system 1.
                en = new Enum { id = MyContext.NewId(), wkey = wkey, app = "", state = 1, system = 1 };
                en.key = key;
                en.label = label;
                en.description = description;
                // The parent is the key up to its last hyphen: key a-b-c gets parent a-b, while a
                // key with no hyphen gets an empty parent and is returned by GetList with an empty
                // parent.
                en.parent = key.IndexOf('-') < 0 ? "" : key.Substring(0, key.LastIndexOf('-'));
                db.Add(en);
            }
            else
            {
                en.label = label;
                en.description = description;
                // Updating an existing item reactivates it; parent, app and system are left
                // unchanged.
                en.state = 1;
                db.Update(en);
            }
            if (isSubmit)
            {
                db.SaveChanges();
            }
            // Returns the id of the inserted or updated row; with a caller's context, the row is
            // not saved yet.
            return en.id;
        }
        /// <summary>
        /// 获取指定枚举
        /// </summary>
        public static string GetName(string wkey, string key, MyContext db = null)
        {
            return GetName(wkey, key, "", db);
        }
        /// <summary>
        /// 获取指定枚举
        /// </summary>
        public static string GetName(string wkey, string key, string app, MyContext db = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            else
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                if (string.IsNullOrEmpty(app))
                {
                    // A null app is normalised to empty so that it matches rows stored with an
                    // empty app.
                    app = "";
                }
                var en = db.Enum.Where(c => c.wkey == wkey && c.key == key && c.app == app).OrderByDescending(c => c.state).FirstOrDefault();
                // When there is no exact match, a call without an app takes the key from any app,
                // and a call with an app takes the app-less item; in both cases the highest state
                // wins.
                if (en == null)
                {
                    if (string.IsNullOrEmpty(app))
                    {
                        en = db.Enum.Where(c => c.wkey == wkey && c.key == key).OrderByDescending(c => c.state).FirstOrDefault();
                    }
                    else
                    {
                        en = db.Enum.Where(c => c.wkey == wkey && c.key == key && string.IsNullOrEmpty(c.app)).OrderByDescending(c => c.state).FirstOrDefault();
                    }
                }
                if (en != null)
                {
                    return en.label;
                }
            }
            // An empty key, or no row found by either query, yields an empty string.
            return "";
        }
        /// <summary>
        /// 获取指定枚举项之后续项
        /// </summary>
        public static List<Enum> GetList(string wkey, string parent, MyContext db = null)
        {
            return GetList(wkey, parent, "", db);
        }
        /// <summary>
        /// 获取指定枚举项之后续项
        /// </summary>
        public static List<Enum> GetList(string wkey, string parent, string app, MyContext db = null)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            // Matches only active children with exactly this parent and app; the shorter overload
            // passes an empty app, which selects rows stored with an empty app.
            var query = db.Enum.Where(c => c.wkey == wkey && c.parent == parent && c.app == app && c.state == 1);
            foreach (var c in query)
            {
                if (c.state == 0)
                {
                    c.state = 999;
                }
            }
            return query.OrderBy(c => c.sort).ToList();
        }
    }
}
