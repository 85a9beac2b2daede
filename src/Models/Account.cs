/*
 * Stores user accounts scoped by wkey and provides creation, lookup by sid or by account name,
 * paged search, login and password setting, all reporting through ApiResult's success, message and
 * data. Every method accepts an optional MyContext and opens its own when none is given; Set saves
 * only a context it opened itself, so a caller that passes one must call SaveChanges. Set and
 * Login both hand back the sid, and Get, GetName and SetPwd look accounts up by that sid. Lookup
 * errors are caught, logged and returned as the result message instead of being thrown.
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
    public class Account
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// Every query here except SetPwd filters on wkey, so accounts with different wkey values
        /// are kept apart.
        /// </summary>
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        /// <summary>
        /// Returned by Set and Login and taken by Get, GetName and SetPwd; SetPwd matches it
        /// without wkey.
        /// </summary>
        [Required()]
        [StringLength(50)]
        public string sid { get; set; }
        [StringLength(30)]
        public string account { get; set; }
        /// <summary>
        /// Login compares this against Md5Encryptor32 of the typed password; when it is empty, the
        /// DefaultPwd setting for the wkey is accepted instead.
        /// </summary>
        [StringLength(50)]
        public string password { get; set; }
        [StringLength(30)]
        public string name { get; set; }
        [StringLength(50)]
        public string role { get; set; }
        [StringLength(30)]
        public string position { get; set; }
        [StringLength(30)]
        public string email { get; set; }
        [StringLength(30)]
        public string orgemail { get; set; }
        [StringLength(30)]
        public string tel { get; set; }
        [StringLength(30)]
        public string jobnumber { get; set; }
        [StringLength(50)]
        public string wxopenid { get; set; }
        [StringLength(50)]
        public string dinguserid { get; set; }
        /// <summary>
        /// Set creates accounts with state 1, and Login refuses any account whose state is below 1.
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// Unix time from DateTools.GetUnix, and the default sort key for GetPager.
        /// </summary>
        public long create { get; set; }


        /// <summary>
        /// 添加用户
        /// </summary>
        internal static string Add(string wkey, string account, string role, string name = null, MyContext db = null)
        {
            // Passing an empty sid means Set's duplicate check skips only rows whose sid is empty,
            // so in practice any row with this wkey and account blocks the add; a null name is
            // stored as an empty string.
            return Set(wkey, "", account, role, string.IsNullOrEmpty(name) ? "" : name, db);
        }
        /// <summary>
        /// 添加用户，指定账号已存在时返回空
        /// </summary>
        internal static string Set(string wkey, string sid, string account, string role, string name, MyContext db = null)
        {
            // isSubmit records whether this call owns the context; with a caller's db the new row
            // is only added, and nothing is written until the caller saves.
            bool isSubmit = false;
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            // The sid parameter is used only here, to exclude rows with that sid from the
            // duplicate count; the new row gets its own sid below.
            if(db.Account.Count(a => a.wkey == wkey && a.sid != sid && a.account == account) == 0)
            {
                Account model = new Account() { id = MyContext.NewId(), wkey = wkey, state = 1, create = DateTools.GetUnix() };
                // An account that is a mobile number takes its sid from Sid.Get(account); any
                // other account gets a fresh id.
                if (StringUtil.IsMobile(account))
                {
                    model.sid = Sid.Get(account);
                }
                else
                {
                    model.sid = MyContext.NewId();
                }
                model.account = account;
                model.name = name;
                model.role = role;
                if (model.account == "super")
                {
                    // The super account gets the Unix time of 9999-12-31 12:00, so it sorts after
                    // every other account in GetPager's default create-ascending order.
                    model.create = DateTools.GetUnix(new DateTime(9999, 12, 31, 12, 0, 0));
                }
                db.Add(model);
                if (isSubmit)
                {
                    db.SaveChanges();
                }
                // The sid is returned, not the id; with a caller-supplied db the row is not yet
                // saved at this point.
                return model.sid;
            }
            else
            {
                // An empty string tells the caller that the account already exists.
                return "";
            }
        }
        /// <summary>
        /// 获取指定账户
        /// </summary>
        public static ApiResult<Account> Get(string wkey, string sid, MyContext db = null)
        {
            ApiResult<Account> result = new ApiResult<Account>();
            if (Wlniao.StringExtend.IsNullOrEmpty(sid))
            {
                result.message = "用户sid不能为空";
            }
            else
            {
                try
                {
                    if (db == null)
                    {
                        db = new MyContext();
                    }
                    // SingleOrDefault throws when more than one row matches wkey and sid; the
                    // catch turns that into a failed result carrying the exception message.
                    result.data = db.Account.Where(a => a.wkey == wkey && a.sid == sid).SingleOrDefault();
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
        /// 获取指定账户
        /// </summary>
        public static ApiResult<Account> GetByAccount(string wkey, string account)
        {
            ApiResult<Account> result = new ApiResult<Account>();
            if (string.IsNullOrEmpty(account))
            {
                result.message = "用户名不能为空";
            }
            else
            {
                try
                {
                    // This lookup always opens its own context, and a matched row with an empty
                    // sid is still reported as an invalid user name.
                    result.data = new MyContext().Account.Where(a => a.wkey == wkey && a.account == account).SingleOrDefault();
                    if (result.data != null && result.data.sid.IsNotNullAndEmpty())
                    {
                        result.success = true;
                        result.message = "success";
                    }
                    else
                    {
                        result.data = null;
                        result.message = "无效的用户名";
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
        /// 获取用户分页列表
        /// </summary>
        public static Wlniao.Data.Pager<Account> GetPager(MyContext db, int page, int size, string wkey, string SearchKey = "", string OrderBy = "", string OrderSort = "")
        {
            // Without explicit ordering, rows are sorted by create ascending.
            OrderBy = string.IsNullOrEmpty(OrderBy) ? "create" : OrderBy;
            OrderSort = string.IsNullOrEmpty(OrderSort) ? "asc" : OrderSort;
            var pager = new Wlniao.Data.Pager<Account> { page = page, size = size };
            try
            {
                System.Linq.Expressions.Expression<Func<Account, bool>> queryable = a => a.wkey == wkey;
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    // The search key matches an exact account or any name containing it.
                    queryable = queryable.And(a => a.account == SearchKey || a.name.Contains(SearchKey));
                }
                // Counting with the same filter makes total cover every page while rows holds only
                // one.
                pager.total = db.Account.Count(queryable);
                // Skip treats pager.index as 1-based: index 3 with size 20 skips 40 rows and takes
                // the next 20. OrderBy reaches GetOrderQuery as a property name string.
                pager.rows = db.Account.Where(queryable).GetOrderQuery(new KeyValuePair<string, string>(OrderBy, OrderSort)).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
            }
            catch (Exception ex)
            {
                Loger.Error(ex.Message);
                pager.message = ex.Message;
            }
            return pager;
        }
        /// <summary>
        /// 通过Id获取用户姓名
        /// </summary>
        public static string GetName(string wkey, string sid, MyContext db = null)
        {
            ApiResult<Account> result = Get(wkey, sid, db);
            if (result.success)
            {
                // Any failure in Get, including a blank sid or a lookup error, yields an empty
                // name.
                return result.data.name;
            }
            return "";
        }
        /// <summary>
        /// 执行后台登录
        /// </summary>
        public static ApiResult<string> Login(string wkey, string account, string password, MyContext db = null)
        {
            ApiResult<string> result = new ApiResult<string>();
            if (string.IsNullOrEmpty(account))
            {
                result.message = "请填写登录账号";
            }
            else if (string.IsNullOrEmpty(password))
            {
                result.message = "请填写账号密码";
            }
            else
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                var user = db.Account.Where(a => a.wkey == wkey && a.account == account).SingleOrDefault();
                if (user == null)
                {
                    result.message = "无效的用户名";
                }
                else
                {
                    // The typed password is hashed before comparing, so stored passwords have to
                    // be in Md5Encryptor32 form to match.
                    password = Encryptor.Md5Encryptor32(password, 5);
                    // This passes when the hash equals the stored password, or when the stored
                    // password is empty and the typed one hashes the same as the DefaultPwd
                    // setting. The password is checked before state, so a disabled account with a
                    // wrong password gets the wrong-password message.
                    if (user.password != password && (password != Encryptor.Md5Encryptor32(Setting.Get(wkey, "DefaultPwd"), 5) || !string.IsNullOrEmpty(user.password)))
                    {
                        result.message = "您输入的密码错误";
                    }
                    else if (user.state < 1)
                    {
                        result.message = "您当前登录的账号已被停用，请与系统管理员联系";
                    }
                    else
                    {
                        result.success = true;
                        result.message = "登录成功";
                        // The sid returned here is the key that Get, GetName and SetPwd expect.
                        result.data = user.sid;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 设置用户登录密码
        /// </summary>
        public static ApiResult<string> SetPwd(string Sid, string Password, MyContext db = null)
        {
            ApiResult<string> result = new ApiResult<string>();
            try
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // The lookup uses sid alone, without wkey; more than one match throws and is
                // caught below.
                var user = db.Account.Where(a => a.sid == Sid).SingleOrDefault();
                if (user == null)
                {
                    result.message = "用户Id无效";
                }
                else
                {
                    // The value is stored as given, without the hashing Login applies, so Login
                    // only accepts it if it is already Md5Encryptor32 output. Null or empty clears
                    // it, which makes DefaultPwd valid for this account.
                    user.password = string.IsNullOrEmpty(Password) ? "" : Password;
                    db.Account.Update(user);
                    // Success depends on SaveChanges reporting at least one written row.
                    if (db.SaveChanges() > 0)
                    {
                        result.success = true;
                        result.message = "密码重置成功";
                    }
                    else
                    {
                        result.message = "密码重置失败";
                    }
                }
            }
            catch(Exception ex)
            {
                Loger.Error(ex.Message);
                result.message = ex.Message;
            }
            return result;
        }
    }
}
