/*
 * Keeps display labels for string keys per wkey, and falls back to the key itself when no label is
 * stored. Add inserts or updates a label and, like Account.Set, saves only when it opened the
 * context. The four-argument GetName also caches the result and creates or fills a missing row
 * from the supplied label. It writes through a separate short-lived context, so failed writes are
 * ignored and the value is still returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Wlniao.Caching;
namespace Models
{
    public class Label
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
        public string key { get; set; }
        [Required()]
        [StringLength(50)]
        public string label { get; set; }


        /// <summary>
        /// 执行添加
        /// </summary>
        internal static string Add(string wkey, string key, string label, MyContext db = null)
        {
            bool isSubmit = false;
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            // FirstOrDefault tolerates duplicate wkey and key rows and updates only the first.
            Label en = db.Label.Where(a => a.wkey == wkey && a.key == key).FirstOrDefault();
            if (en == null)
            {
                en = new Label { id = MyContext.NewId(), wkey = wkey, key = key };
                // An empty label falls back to the key: key "vip" with no label stores "vip".
                en.label = string.IsNullOrEmpty(label) ? key : label;
                db.Add(en);
            }
            else
            {
                en.label = string.IsNullOrEmpty(label) ? key : label;
                db.Update(en);
            }
            if (isSubmit)
            {
                db.SaveChanges();
            }
            return en.id;
        }
        /// <summary>
        /// 获取指定标签
        /// </summary>
        public static string GetName(string wkey, string key, MyContext db = null)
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
                var en = db.Label.Where(c => c.wkey == wkey && c.key == key).FirstOrDefault();
                if (en == null)
                {
                    // A key with no row is shown as itself; this overload neither caches nor
                    // writes.
                    return key;
                }
                return en.label;
            }
        }
        /// <summary>
        /// 获取指定标签
        /// </summary>
        public static string GetName(string wkey, string key, string label, MyContext db = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            else
            {
                // The cache key joins wkey and key, e.g. "t1-label-vip"; an empty cached value
                // counts as a miss.
                var result = Cache.Get(wkey + "-label-" + key);
                if (string.IsNullOrEmpty(result))
                {
                    if (db == null)
                    {
                        db = new MyContext();
                    }
                    var en = db.Label.Where(c => c.wkey == wkey && c.key == key).FirstOrDefault();
                    if (en == null)
                    {
                        // Writing through its own context leaves the passed db untouched; the
                        // empty catch drops any insert error, and the label is still cached and
                        // returned.
                        en = new Label { id = MyContext.NewId(), wkey = wkey, key = key, label = label };
                        try
                        {
                            using MyContext myContext = new MyContext();
                            myContext.Add(en);
                            myContext.SaveChanges();
                        }
                        catch
                        {}
                    }
                    else if (string.IsNullOrEmpty(en.label))
                    {
                        // A row that exists with an empty label is filled from the supplied label;
                        // a row with a stored label keeps it.
                        en.label = label;
                        try
                        {
                            using MyContext myContext = new MyContext();
                            myContext.Update(en);
                            myContext.SaveChanges();
                        }
                        catch
                        { }
                    }
                    result = en.label;
                    // If both the stored and the supplied label are empty, an empty value is
                    // cached, and the next call misses and queries again.
                    Cache.Set(wkey + "-label-" + key, result, 86400);
                }
                return result;
            }
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        public static List<Label> GetList(string wkey, string parent, MyContext db = null)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            var query = db.Label.Where(c => c.wkey == wkey);
            // Returns every label for the wkey, sorted alphabetically by label.
            return query.OrderBy(c => c.label).ToList();
        }
    }
}
