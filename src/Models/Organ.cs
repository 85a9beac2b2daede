/*
 * Holds organisation units per wkey and serves two reads: a name lookup cached for 3600, and a
 * list of active units whose ids start with a given id. The list is ordered by the sort field,
 * with unset sorts placed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Wlniao;
using Wlniao.Log;
using Wlniao.Caching;
using Wlniao.Text;

namespace Models
{
    public class Organ
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        [Required()]
        [StringLength(30)]
        public string name { get; set; }
        [StringLength(100)]
        public string fullname { get; set; }
        [StringLength(50)]
        public string type { get; set; }
        public int sort { get; set; }
        public int state { get; set; }
        public long create { get; set; }

        /// <summary>
        /// 获取组织名称
        /// </summary>
        public static string GetName(string wkey, string id, MyContext db = null)
        {
            if (!string.IsNullOrEmpty(wkey) && !string.IsNullOrEmpty(id))
            {
                // The cache key concatenates wkey and id with no separator; a name that is not
                // found is not cached, so every lookup for it queries the database.
                var value = Cache.Get("organ-name-" + wkey + id);
                if (string.IsNullOrEmpty(value))
                {
                    if (db == null)
                    {
                        db = new MyContext();
                    }
                    value = db.Organ.Where(a => a.wkey == wkey && a.id == id).Select(a => a.name).FirstOrDefault();
                    if (!string.IsNullOrEmpty(value))
                    {
                        Cache.Set("organ-name-" + wkey + id, value, 3600);
                        return value;
                    }
                }
                else
                {
                    return value;
                }
            }
            return "";
        }

        /// <summary>
        /// 获取子级列表
        /// </summary>
        public static List<Organ> GetList(string wkey, string organ, MyContext db = null)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            // The prefix match includes the given organ itself and every id starting with it; only
            // rows with state 1 are returned.
            var query = db.Organ.Where(o => o.wkey == wkey && o.id.StartsWith(organ) && o.state == 1).OrderByDescending(o => o.id);
            var list = query.ToList();
            foreach (var o in list)
            {
                // A sort of 0 means unset and is raised to int.MaxValue for the sort below, so
                // those units come last.
                if (o.sort == 0)
                {
                    o.sort = int.MaxValue;
                }
            }
            list.Sort(delegate(Organ small, Organ big)
            {
                // Units sort by ascending sort, with ties broken by descending ordinal id. Sorts
                // 2, 0 and 1 come out as 1, 2, then the 0 unit; two unset units "a1" and "a2" come
                // out as a2 then a1.
                return small.sort != big.sort ? small.sort.CompareTo(big.sort) : string.CompareOrdinal(big.id, small.id);
            });
            foreach (var o in list)
            {
                // Restores 0 on the returned objects, so a stored sort of int.MaxValue is also
                // returned as 0.
                if (o.sort == int.MaxValue)
                {
                    o.sort = 0;
                }
            }
            return list;
        }
    }
}
