/*
 * Describes an app registered under a wkey, with its display name, host, an https integer and a
 * sort order, and provides a single-row lookup and a paged, searchable list. Both read through a
 * MyContext that is passed in or created on demand, and both log failures and report them through
 * the result message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Wlniao;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.Caching;
using Wlniao.OpenApi;
using Wlniao.Data;

namespace Models
{
    /// <summary>
    /// Entity row in which id, wkey and app are required; app is the code that Get looks up within
    /// a wkey.
    /// </summary>
    public class App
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
        [StringLength(30)]
        public string name { get; set; }
        [StringLength(50)]
        public string host { get; set; }
        public int https { get; set; }
        public int sort { get; set; }



        /// <summary>
        /// 获取指定应用
        /// </summary>
        public static ApiResult<App> Get(string wkey, string app, MyContext db = null)
        {
            ApiResult<App> result = new ApiResult<App>();
            if (Wlniao.StringExtend.IsNullOrEmpty(app))
            {
                result.message = "app不能为空";
            }
            else
            {
                try
                {
                    if (db == null)
                    {
                        db = new MyContext();
                    }
                    // Looks up by wkey and app code; SingleOrDefault throws when two rows share
                    // both, and the catch reports that as the message. No match clears data and
                    // sets an invalid-id message.
                    result.data = db.App.Where(a => a.wkey == wkey && a.app == app).SingleOrDefault();
                    if (result.data != null)
                    {
                        result.success = true;
                        result.message = "success";
                    }
                    else
                    {
                        result.data = null;
                        result.message = "Id无效";
                    }
                }
                catch (Exception ex)
                {
                    Loger.Error(ex.Message);
                    result.message = ex.Message;
                }
            }
            return result;
        }
        /// <summary>
        /// 获取应用分页列表
        /// </summary>
        public static Wlniao.Data.Pager<App> GetPager(MyContext db, int page, int size, string wkey, string SearchKey = "", string OrderBy = "", string OrderSort = "")
        {
            // Defaults to sorting by Id descending, unlike the account list, which uses create
            // ascending.
            OrderBy = string.IsNullOrEmpty(OrderBy) ? "Id" : OrderBy;
            OrderSort = string.IsNullOrEmpty(OrderSort) ? "Desc" : OrderSort;
            var pager = new Wlniao.Data.Pager<App> { page = page, size = size };
            try
            {
                System.Linq.Expressions.Expression<Func<App, bool>> queryable = a => a.wkey == wkey;
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    // The search key matches the app name either whole or as a substring.
                    queryable = queryable.And(a => a.name == SearchKey || a.name.Contains(SearchKey));
                }
                pager.total = db.App.Count(queryable);
                // Rows start after (pager.index - 1) * size, so index 1 starts at the first row;
                // total is counted with the same filter.
                pager.rows = db.App.Where(queryable).GetOrderQuery(new KeyValuePair<string, string>(OrderBy, OrderSort)).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
            }
            catch (Exception ex)
            {
                Loger.Error(ex.Message);
                pager.message = ex.Message;
            }
            return pager;
        }
    }
}
