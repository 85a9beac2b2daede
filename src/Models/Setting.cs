using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Wlniao;
using Wlniao.Caching;
using Wlniao.Log;

namespace Models
{
    /// <summary>
    /// 系统参数
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// 拥有超管权限的用户账号
        /// </summary>
        public const string CacheKey = "SuperId";
        /// <summary>
        /// 应用编码
        /// </summary>
        [Required]
        [StringLength(15)]
        public string wkey { get; set; }
        /// <summary>
        /// 参数编码
        /// </summary>
        [Key]
        [StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 参数键名
        /// </summary>
        [StringLength(100)]
        public string key { get; set; }
        /// <summary>
        /// 参数值
        /// </summary>
        [StringLength(512)]
        public string value { get; set; }
        /// <summary>
        /// 参数说明
        /// </summary>
        [StringLength(500)]
        public string description { get; set; }
        /// <summary>
        /// 设置指定键的参数
        /// </summary>
        /// <param name="key">参数键名</param>
        /// <param name="value">参数值</param>
        /// <param name="description">参数描述</param>
        public static ApiResult<string> Set(string wkey, string key, string value, string description, MyContext db = null)
        {
            var result = new ApiResult<string>();
            try
            {
                var isSubmit = false;
                if (db == null)
                {
                    isSubmit = true;
                    db = new MyContext();
                }
                // When several rows share the same wkey and key, the last one by id (ids begin with
                // the clock's ticks) is the one updated.
                var info = db.Setting.Where(a => a.wkey == wkey && a.key == key).OrderBy(a => a.id).LastOrDefault();
                if (info == null)
                {
                    info = new Setting { wkey = wkey, id = MyContext.NewId() };
                    info.key = key;
                    info.value = value;
                    info.description = string.IsNullOrEmpty(description) ? "" : description;
                    db.Add(info);
                }
                else
                {
                    info.value = value;
                    // An empty description never overwrites the stored one.
                    if (!string.IsNullOrEmpty(description))
                    {
                        info.description = description;
                    }
                    db.Update(info);
                }
                // With a context supplied by the caller, nothing is saved here and success is
                // reported. The caller must call SaveChanges. The new value is cached for 300
                // seconds under wkey_Setting_key once the save succeeds or is left to the caller.
                if (!isSubmit || db.SaveChanges() > 0)
                {
                    Cache.Set(wkey + "_Setting_" + key, value, 300);
                    result.success = true;
                    result.message = "操作成功";
                    result.data = info.id;
                }
                else
                {
                    result.message = "操作失败";
                }
            }
            catch (Exception e)
            {
                Loger.Error(e.Message);
                result.message = e.Message;
            }
            return result;
        }
        /// <summary>
        /// 从数据库获得指定键的参数值
        /// </summary>
        /// <param name="key">参数键名</param>
        /// <param name="defaultValue">如果参数不存在则返回此值</param>
        public static string Get(string wkey, string key, string defaultValue, MyContext db)
        {
            if (!string.IsNullOrEmpty(key))
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // CacheKey.Contains is a substring test, so only keys contained in "SuperId", such
                // as SuperId itself, use the cache. Every other key is always read from the
                // database.
                if (CacheKey.Contains(key))
                {
                    defaultValue = Cache.Get(wkey + "_Setting_" + key);
                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        return defaultValue;
                    }
                }
                Setting info = db.Setting.Where(a => a.wkey == wkey && a.key == key).OrderBy(a => a.id).LastOrDefault();
                if (info != null && !string.IsNullOrEmpty(info.value))
                {
                    defaultValue = info.value;
                    if (CacheKey.Contains(key))
                    {
                        Cache.Set(wkey + "_Setting_" + key, info.value, 300);
                    }
                }
                else
                {
                    if (info == null)
                    {
                        // A missing or empty setting is written back with defaultValue, so reading
                        // a key can also create or change a row.
                        db.Add(new Setting { wkey = wkey, id = MyContext.NewId(), key = key, value = defaultValue, description = "" });
                    }
                    else
                    {
                        info.value = defaultValue;
                        db.Update(info);
                    }
                    db.SaveChanges();
                }
            }
            if (!StringExtend.IsNullOrEmpty(defaultValue))
            {
                return defaultValue;
            }
            // Null or empty results are returned as an empty string.
            return "";
        }
        /// <summary>
        /// 从数据库获得指定键的参数值
        /// </summary>
        /// <param name="key">参数键名</param>
        /// <param name="defaultValue">如果参数不存在则返回此值</param>
        public static string Get(string wkey, string key, string defaultValue)
        {
            // The cache is read under wkey_setting_key. A miss falls through to the database read,
            // which uses a new context.
            var val = Cache.Get(wkey + "_setting_" + key);
            if (string.IsNullOrEmpty(val))
            {
                val = Get(wkey, key, defaultValue, null);
            }
            return val;
        }
        /// <summary>
        /// 从数据库获得指定键的参数值
        /// </summary>
        /// <param name="key">参数键名</param>
        public static string Get(string wkey, string key)
        {
            var val = Cache.Get(wkey + "_setting_" + key);
            if (string.IsNullOrEmpty(val))
            {
                val = Get(wkey, key, "", null);
            }
            return val;
        }
    }
}
