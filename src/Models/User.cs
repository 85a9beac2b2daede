/*
 * Stores user accounts in a MariaDB database through Entity Framework Core and signs users in by
 * mobile number, with either a stored password or a one-time random code sent by SMS. SendPwd
 * creates the account on first use, or updates it, with a six-character code and saves it only
 * once a message is sent. Login then accepts that code once and clears it, returning the user's
 * sid. Get, GetName, GetSessionKey and SetPwd look users up by that sid within a wkey. Most
 * methods take an optional MyContext and open their own when none is passed, so one
 * caller-supplied context can share tracked changes across several calls.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.Data;
using Wlniao.Log;

namespace Models
{
    /// <summary>
    /// 用户资料
    /// </summary>
	public class User
    {
        /// <summary>
        /// ID (主键)
        /// </summary>
        [Key, Required, StringLength(50)]
        public string id { set; get; }
        /// <summary>
        /// 外部服务密钥
        /// </summary> 
        [Required, StringLength(15)]
        public string wkey { set; get; }
        /// <summary>
        /// 综合业务SID
        /// </summary>
        [Required, StringLength(50)]
        public string sid { set; get; }
        /// <summary>
        /// 手机号码
        /// </summary>
        [StringLength(30)]
        public string mobile { set; get; }
        /// <summary>
        /// 登录密码
        /// </summary>
        [StringLength(50)]
        public string password { set; get; }
        /// <summary>
        /// 随机密码
        /// </summary>
        [StringLength(50)]
        public string randpwd { set; get; }
        /// <summary>
        /// 用户头像
        /// </summary>
        [StringLength(150)]
        public string avatar { set; get; }
        /// <summary>
        /// 姓名
        /// </summary>
        [StringLength(30)]
        public string name { set; get; }
        /// <summary>
        /// 用户组
        /// </summary>
        [StringLength(50)]
        public string organ { set; get; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(500)]
        public string remark { set; get; }
        /// <summary>
        /// 微信OpenId
        /// </summary>
        [StringLength(50)]
        public string wxopenid { set; get; }
        /// <summary>
        /// 微信SessionKey
        /// </summary>
        [StringLength(250)]
        public string sessionkey { set; get; }
        /// <summary>
        /// 记录建立时间
        /// </summary>
        public long create { set; get; }
        /// <summary>
        /// 上次登录时间
        /// </summary>
        public long loginlast { set; get; }
        /// <summary>
        /// 用户登录
        /// </summary>
        public static ApiResult<string> Login(string wkey, string mobile, string pwdcode, string wxopenid, MyContext db = null)
        {
            var result = new ApiResult<string>();
            if (string.IsNullOrEmpty(mobile))
            {
                result.message = "请先填写手机号";
                return result;
            }
            else if (!Wlniao.Text.StringUtil.IsMobile(mobile))
            {
                result.message = "手机号格式无效";
                return result;
            }
            if (string.IsNullOrEmpty(pwdcode))
            {
                result.message = "请填写登录密码";
                return result;
            }
            else
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // The input is hashed by Encryptor.Md5Encryptor32 so a stored hash can match as
                // well as a stored plain value; the check below compares both forms.
                var p32 = Encryptor.Md5Encryptor32(pwdcode, 5);
                // SingleOrDefault throws when two rows share the same wkey and mobile, and Login
                // has no try/catch, so that exception reaches the caller instead of becoming a
                // message.
                var user = db.User.Where(a => a.wkey == wkey && a.mobile == mobile).SingleOrDefault();
                // No matching row means SendPwd has never created this account, hence the prompt
                // to request a random code first.
                if (user == null)
                {
                    result.message = "请先获取随机登录密码";
                }
                else
                {
                    // Three ways in: the pending random code, the stored password as given, or the
                    // stored password matching the hashed input. Because pwdcode is non-empty
                    // here, a cleared randpwd or an empty password field can never match by
                    // itself.
                    if (user.randpwd == pwdcode || user.password == pwdcode || user.password == p32)
                    {
                        if (!string.IsNullOrEmpty(wxopenid)) {
                            user.wxopenid = wxopenid;
                        }
                        // Clearing randpwd makes an SMS code single-use; a second Login with the
                        // same code fails unless it also equals the stored password.
                        user.randpwd = "";
                        user.loginlast = DateTools.GetUnix();
                        // A fresh 64-character session key replaces the old one on every
                        // successful login; GetSessionKey returns it later.
                        user.sessionkey = Wlniao.Text.StringUtil.CreateRndStrE(64);
                        db.Update(user);
                        db.SaveChanges();
                        result.success = true;
                        result.message = "success";
                        // The sid, not the id, is handed back because the lookup methods below key
                        // users by wkey plus sid.
                        result.data = user.sid;
                    }
                    else if (string.IsNullOrEmpty(user.randpwd))
                    {
                        result.message = "请先获取随机登录密码";
                    }
                    else
                    {
                        result.message = "您输入的登录密码错误";
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 用户信息获取
        /// </summary>
        public static ApiResult<User> Get(string wkey, string sid, MyContext db = null)
        {
            var result = new ApiResult<User>();
            if (string.IsNullOrEmpty(sid))
            {
                result.message = "用户sid不能为空";
                return result;
            }
            try
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // Null data with success false covers both a missing row and, via the catch, a
                // query error; the exception text becomes the message.
                result.data = db.User.Where(a => a.wkey == wkey && a.sid == sid).SingleOrDefault();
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
            return result;
        }
        /// <summary>
        /// 用户信息获取
        /// </summary>
        public static ApiResult<User> GetByMobile(string wkey, string mobile)
        {
            var result = new ApiResult<User>();
            if (string.IsNullOrEmpty(mobile))
            {
                result.message = "用户名不能为空";
                return result;
            }
            try
            {
                var db = new MyContext();
                result.data = db.User.Where(a => a.wkey == wkey && a.mobile == mobile).SingleOrDefault();
                // A row whose sid is empty is treated the same as no row, so callers only get
                // users that can be addressed by sid. This method always opens its own context.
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
            return result;
        }
        /// <summary>
        /// 列表
        /// </summary>
        public static Pager<User> GetPager(MyContext db, int page, int size, string wkey, string SearchKey = "", string OrderBy = "", string OrderSort = "")
        {
            // Empty sort settings default to the create column, newest first.
            OrderBy = StringExtend.IsNullOrEmpty(OrderBy) ? "create" : OrderBy;
            OrderSort = StringExtend.IsNullOrEmpty(OrderSort) ? "desc" : OrderSort;
            var pager = new Pager<User> { page = page, size = size };
            try
            {
                // The filter starts with the wkey condition; the optional search is joined with
                // And so both must hold, matching SearchKey inside either the mobile or the name.
                Expression<Func<User, bool>> query = a => a.wkey == wkey;
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    query = query.And(a => a.mobile.Contains(SearchKey) || a.name.Contains(SearchKey));
                }
                // The total is counted with the same filter as the page rows, so it counts all
                // matches, not just one page.
                pager.total = db.User.Count(query);
                // The offset comes from pager.index: for index 3 and size 20, 40 rows are skipped
                // and rows 41 to 60 in sort order are returned.
                pager.rows = db.User.Where(query).GetOrderQuery(new KeyValuePair<string, string>(OrderBy, OrderSort)).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
            }
            catch (Exception ex)
            {
                Loger.Error(ex.Message);
                pager.message = ex.Message;
            }
            return pager;
        }
        /// <summary>
        /// 设置登录密码
        /// </summary>
        public static ApiResult<string> SetPwd(string wkey, string sid, string password, MyContext db = null)
        {
            var result = new ApiResult<string>();
            try
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                var user = db.User.Where(a => a.wkey == wkey && a.sid == sid).SingleOrDefault();
                if (user == null)
                {
                    result.message = "用户Id无效";
                }
                else
                {
                    // A null or empty password is stored as an empty string; after that, Login can
                    // succeed only with a random code, since an empty pwdcode is rejected earlier.
                    user.password = string.IsNullOrEmpty(password) ? "" : password;
                    db.User.Update(user);
                    // SaveChanges returns the number of rows written, so zero is reported as a
                    // failed reset.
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
            catch (Exception ex)
            {
                Loger.Error(ex.Message);
                result.message = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 用户名获取
        /// </summary>
        public static string GetName(string wkey, string sid, MyContext db = null)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            // FirstOrDefault tolerates duplicate rows and returns null when none match.
            var name = db.User.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.name).FirstOrDefault();
            // A missing user and a user with no name both come back as an empty string, so callers
            // cannot tell them apart.
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return "";
        }
        /// <summary>
        /// 会话密钥获取
        /// </summary>
        public static string GetSessionKey(string wkey, string sid, MyContext db = null)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            // The key read here is the one Login writes; a user who has never logged in, or an
            // unknown sid, yields an empty string.
            var sessionkey = db.User.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.sessionkey).FirstOrDefault();
            if (!string.IsNullOrEmpty(sessionkey))
            {
                return sessionkey;
            }
            return "";
        }
        /// <summary>
        /// 发送密码短信
        /// </summary>
        public static ApiResult<string> SendPwd(string wkey, string mobile, MyContext db = null)
        {
            var result = new ApiResult<string>();
            if (string.IsNullOrEmpty(mobile))
            {
                result.message = "请先填写手机号";
                return result;
            }
            else if (!Wlniao.Text.StringUtil.IsMobile(mobile))
            {
                result.message = "手机号格式无效";
                return result;
            }
            else
            {
                try
                {
                    if (db == null)
                    {
                        db = new MyContext();
                    }
                    // Missing settings come back as empty strings; they are only checked by name
                    // after the first send attempt fails.
                    var product = Setting.Get(wkey, "OrganName", "", db);
                    var appKey = Setting.Get(wkey, "SmsAppKey", "", db);
                    var appSecret = Setting.Get(wkey, "SmsAppSecret", "", db);
                    var randpwd = Wlniao.Text.StringUtil.CreateRndStr(6);
                    // This lookup uses FirstOrDefault rather than SingleOrDefault, so duplicate
                    // mobile rows do not throw here.
                    var user = db.User.Where(a => a.wkey == wkey && a.mobile == mobile).FirstOrDefault();
                    if (user == null)
                    {
                        // A first request for an unknown mobile creates the account. Its id comes
                        // from MyContext.NewId and its sid from Wlniao.OpenApi.Sid.Get on the
                        // mobile number. The row is only tracked at this point and is written to
                        // the database later, when a send succeeds.
                        user = new User
                        {
                            wkey = wkey,
                            id = MyContext.NewId(),
                            create = DateTools.GetUnix(),
                            loginlast = 0,
                            name = "",
                            avatar = "",
                            password = "",
                            randpwd = ""
                        };
                        user.mobile = mobile;
                        user.sid = Wlniao.OpenApi.Sid.Get(mobile);
                        user.randpwd = randpwd;
                        db.Add(user);
                    }
                    else
                    {
                        user.randpwd = randpwd;
                        db.Update(user);
                    }
                    // The first attempt goes through the Aliyun API market call; its ApiResult
                    // replaces result, so on failure its message stays unless a branch below
                    // overwrites it.
                    result = Wlniao.Aliyun.ApiMarket.Get<string>("http://myapi.example", "/randpwd", appKey, appSecret, new KeyValuePair<string, string>("to", mobile), new KeyValuePair<string, string>("code", randpwd), new KeyValuePair<string, string>("product", product));
                    if (result.success)
                    {
                        // The new code or account is saved only after the message goes out, so a
                        // failed send leaves the stored code unchanged.
                        db.SaveChanges();
                        result.message = "随机密码发送成功";
                        result.data = user.sid;
                    }
                    else
                    {
                        // These settings are needed only by the direct SMS fallback; the checks
                        // below report the first missing setting, in the order key, secret, sign
                        // name, template.
                        var SmsSignName = Setting.Get(wkey, "SmsSignName", "", db);
                        var SmsTemplate = Setting.Get(wkey, "SmsTemplate", "", db);
                        if (string.IsNullOrEmpty(appKey))
                        {
                            result.message = "短信接口密钥SmsAppKey未设置";
                        }
                        else if (string.IsNullOrEmpty(appSecret))
                        {
                            result.message = "短信接口密钥SmsAppSecret未设置";
                        }
                        else if (string.IsNullOrEmpty(SmsSignName))
                        {
                            result.message = "验证码短信签名未设置";
                        }
                        else if (string.IsNullOrEmpty(SmsTemplate))
                        {
                            result.message = "验证码短信模板未设置";
                        }
                        else
                        {
                            // This second channel sends the same code with the configured sign
                            // name and template; it is tried only when the first call failed and
                            // all four settings are present.
                            result = Wlniao.Aliyun.Sms.SendWith(appKey, appSecret, mobile, SmsSignName, SmsTemplate, randpwd, product);
                            if (result.success)
                            {
                                db.SaveChanges();
                                result.message = "随机密码发送成功";
                                result.data = user.sid;
                            }
                            else
                            {
                                result.message = "随机密码发送失败";
                            }
                        }                        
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
    }

	/// <summary>
	/// 上下文
	/// </summary>
    public class MyContext : DbContext
    {
		/// <summary>
		/// Builds ids from the local clock's ticks, a hyphen and three random characters, such as
		/// an 18-digit tick count followed by "-" and three characters, 22 characters in all, which
		/// fits the 50-character id column.
		/// </summary>
		public static string NewId()
		{
			return System.DateTime.Now.Ticks + "-" + Wlniao.Text.StringUtil.CreateRndStr(3);
		}
		/// <summary>
		/// Runs for every new context, so each MyContext created by the User methods connects with
		/// DbConnectInfo.WLN_CONNSTR using the MariaDB 10.11 dialect.
		/// </summary>
		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{
            optionsBuilder.UseMySql(DbConnectInfo.WLN_CONNSTR, new MariaDbServerVersion(new Version(10, 11)));
        }
        /// <summary>
        /// Each DbSet maps one entity table; the User set is the one queried by every static method
        /// of User above.
        /// </summary>
        public DbSet<Setting> Setting { get; set; }
        public DbSet<App> App { get; set; }
        public DbSet<AppMenu> AppMenu { get; set; }
        public DbSet<Account> Account { get; set; }
        public DbSet<Enum> Enum { get; set; }
        public DbSet<User> User { get; set; }
        public DbSet<Organ> Organ { get; set; }
        public DbSet<Label> Label { get; set; }
        public DbSet<Roles> Roles { get; set; }
        public DbSet<Authority> Authority { get; set; }
        public DbSet<Permission> Permission { get; set; }
        public DbSet<OrganRole> OrganRole { get; set; }
        public DbSet<Logs> Logs { get; set; }
    }
}
