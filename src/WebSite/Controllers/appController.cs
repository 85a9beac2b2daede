/*
 * Serves a query-string API that other apps call, scoped to the calling host's key. The apps use
 * it to register themselves and to read accounts, users, permissions, settings, labels, enums and
 * organs. OnActionExecuting runs first: it reads the app parameter, loads the key record for the
 * request host, rejects expired timestamps and checks an MD5 signature over the sorted query
 * values. On rejection it sets a result that short-circuits the action; otherwise the actions use
 * the iapp, wkey and db fields it prepared. Most actions write into the shared _rlt result and
 * return it as JSON. enroll rebuilds an app's menus and authorities from a posted body shaped like
 * the nested Enroll classes, and wxpush builds and posts a template message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Wlniao;
using Wlniao.OpenApi; 
using Newtonsoft.Json;
namespace WebSite.Controllers
{
    /// <summary>
    /// 基石接口调用（相关接口均需要传入 域名 和 AppCode 两项公共参数）
    /// </summary>
    public class appController : Wlniao.XCoreController
    {
        /// <summary>
        /// App identifier taken from the "app" query parameter in OnActionExecuting. Together with
        /// wkey.wkey it scopes the App, AppMenu, Authority and Enum rows. Requests with an empty
        /// value get an error result before any action runs.
        /// </summary>
        protected string iapp = "";
        /// <summary>
        /// One context per controller instance. Every action queries through it, and SaveChanges
        /// commits whatever Add, Update and RemoveRange calls have been queued on it until then.
        /// </summary>
        protected Models.MyContext db = new Models.MyContext();
        /// <summary>
        /// Key record for the request host, loaded in OnActionExecuting. Its wkey scopes almost
        /// every query, Token is the signing secret, a non-empty Content rejects the host with that
        /// text, and wepay is the whitelist checked in setting.
        /// </summary>
        protected Wlniao.i.wKey wkey;
        /// <summary>
        /// Result object shared by the filter and several actions. Failure branches usually set
        /// only message, so success and data keep whatever they held before. The filter writes its
        /// rejection text here before serializing it.
        /// </summary>
        protected Wlniao.ApiResult<string> _rlt = new Wlniao.ApiResult<string>();
        /// <summary>
        /// 执行前安全验证
        /// </summary>
        /// <param name="filterContext"></param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // A missing "app" parameter and an empty one both leave iapp empty and are rejected
            // just below.
            iapp = Request.Query.ContainsKey("app") ? Request.Query["app"].ToString() : "";
            // Looks the key up by host name only, so the port and scheme of the request do not
            // matter.
            wkey = Wlniao.i.wKey.Get(Request.Host.Host);
            if (string.IsNullOrEmpty(iapp))
            {
                // Setting Result in OnActionExecuting short-circuits the action, so no action
                // method runs for this request.
                filterContext.Result = new JsonResult(new { success = false, message = "应用标识无效，请确认iApp参数配置是否正确" });
                return;
            }
            // A non-empty Content on the key record means the host is refused, and that text is
            // returned as the message.
            if (!string.IsNullOrEmpty(wkey.Content))
            {
                filterContext.Result = new JsonResult(new { success = false, message = wkey.Content });
                return;
            }
            else
            {
                // The timestamp is optional: without "timespan" no expiry check is made. With it,
                // values more than 3600 seconds older than GetUnix are refused. For example, at a
                // current value of 1000000, 996399 is refused and 996400 passes. Later timestamps
                // always pass this check.
                string time = Request.Query.ContainsKey("timespan") ? Request.Query["timespan"].ToString() : "";
                if (!string.IsNullOrEmpty(time) && Wlniao.Convert.ToLong(time) < Wlniao.DateTools.GetUnix() - 3600)
                {
                    _rlt.message = "request is expired";
                    // Unlike the JsonResult rejections above, this returns the serialized _rlt as
                    // plain content.
                    ContentResult content = new ContentResult();
                    content.Content = Wlniao.Serialization.Json.ToString(_rlt);
                    filterContext.Result = content;
                }
                else
                {
                    string sig = Request.Query.ContainsKey("sig") ? Request.Query["sig"].ToString() : "";
                    List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                    // Every query key is collected, including sig, app and timespan, so each of
                    // them becomes part of the signed text.
                    foreach (string key in Request.Query.Keys)
                    {
                        // A key repeated in the query converts to its values joined with commas,
                        // and that joined string is what gets signed.
                        list.Add(new KeyValuePair<string, string>(key, Request.Query[key]));
                    }
                    // Sorts by key with string.CompareTo, so the signer must order keys the same
                    // way. For example, keys x, app, timespan become app, timespan, x.
                    list.Sort(delegate (KeyValuePair<string, string> small, KeyValuePair<string, string> big) { return small.Key.CompareTo(big.Key); });
                    StringBuilder str = new StringBuilder();
                    foreach (KeyValuePair<string, string> kvp in list)
                    {
                        // Only values are concatenated, with no keys or separators, and empty
                        // values and sig itself are skipped. For example, app=crm, timespan=1700,
                        // x=5 gives "crm17005", and sig must equal the MD5 of that text plus the
                        // token.
                        if (!string.IsNullOrEmpty(kvp.Value) && kvp.Key != "sig")
                        {
                            str.Append(kvp.Value);
                        }
                    }
                    // A plain string comparison, so the caller's hex digest must match
                    // Md5Encryptor32's output exactly, including letter case.
                    if (sig != Wlniao.Encryptor.Md5Encryptor32(str.ToString() + wkey.Token))
                    {
                        // Second chance: the signature may instead be made with the "Token"
                        // setting stored for this key, read with an empty default.
                        string token = Models.Setting.Get(wkey.wkey, "Token", "", db);
                        if (sig == Wlniao.Encryptor.Md5Encryptor32(str.ToString() + token))
                        {
                            // The stored token replaces wkey.Token for the rest of this request
                            // only.
                            wkey.Token = token;
                        }
                        else
                        {
                            _rlt.message = "token error";
                            ContentResult content = new ContentResult();
                            content.Content = Wlniao.Serialization.Json.ToString(_rlt);
                            filterContext.Result = content;
                        }
                    }
                }
            }
            // Reached on every path, including after a rejection result has been set.
            base.OnActionExecuting(filterContext);
        }
        /// <summary>
        /// Always reports success with the key as data; the message tells whether an App row exists
        /// for this key and app.
        /// </summary>
        public IActionResult check()
        {
            _rlt.success = true;
            _rlt.data = wkey.wkey;
            var app = db.App.Where(a => a.wkey == wkey.wkey && a.app == iapp).FirstOrDefault();
            if (app == null)
            {
                _rlt.message = "uninstall";
            }
            else
            {
                _rlt.message = "install";
            }
            return Json(_rlt);
        }
        /// <summary>
        /// Registers or refreshes the calling app. Name, host and sort come from the query; enums,
        /// menus and authorities come from an optional POSTed JSON body. Everything is committed by
        /// the single SaveChanges at the end.
        /// </summary>
        public IActionResult enroll()
        {
            string name = Request.Query.ContainsKey("name") ? Request.Query["name"].ToString() : "";
            string host = Request.Query.ContainsKey("host") ? Request.Query["host"].ToString() : "";
            // A missing sort means 0, and negative values are clamped to 0 below.
            int sort = Request.Query.ContainsKey("sort") ? Wlniao.Convert.ToInt(Request.Query["sort"].ToString()) : 0;
            var app = db.App.Where(a => a.wkey == wkey.wkey && a.app == iapp).FirstOrDefault();
            if (app == null)
            {
                // The https flag is read only when the app row is first created; an existing row
                // keeps its stored value.
                app = new Models.App
                {
                    id = Models.MyContext.NewId(),
                    wkey = wkey.wkey,
                    app = iapp,
                    name = name,
                    host = host,
                    https = GetRequestInt("https"),
                    sort = sort < 0 ? 0 : sort,
                };
                db.Add(app);
            }
            else
            {
                app.name = name;
                app.host = host;
                app.sort = sort < 0 ? 0 : sort;
                db.Update(app);
            }
            // All menus and authorities of this app are queued for deletion before the body is
            // read. A GET or an empty body therefore leaves the app with none once SaveChanges
            // runs.
            db.AppMenu.RemoveRange(db.AppMenu.Where(a => a.wkey == wkey.wkey && a.app == iapp).ToArray());
            db.Authority.RemoveRange(db.Authority.Where(a => a.wkey == wkey.wkey && a.app == iapp).ToArray());
            // Only POST bodies are read; any other method just updates the app row and clears its
            // menus and authorities.
            if (Request.Body.CanRead && Request.Method=="POST")
            {
                var body = new System.IO.MemoryStream();
                Request.Body.CopyTo(body);
                string json = Encoding.UTF8.GetString(body.ToArray());
                // Newtonsoft returns null for an empty or "null" body, which skips every block
                // below.
                var enrollment = JsonConvert.DeserializeObject<Enroll>(json);
                if (enrollment != null)
                {
                    if(enrollment.enums != null)
                    {
                        // The sort counter is reset to 1 and used only for enums added now, so
                        // their order follows the payload. Enums that already exist keep their
                        // sort, and enums are never deleted here.
                        sort = 1;
                        foreach (var item in enrollment.enums)
                        {
                            // This lookup queries the database, so an enum added earlier in this
                            // same loop is not found by it. A key repeated within one payload
                            // therefore produces two new rows.
                            var enu = db.Enum.Where(a => a.wkey == wkey.wkey && a.app == iapp && a.key == item.key).FirstOrDefault();
                            if(enu == null)
                            {
                                // The parent is everything before the last hyphen. For example,
                                // key "pay-type-cash" gets parent "pay-type", and "pay" gets an
                                // empty parent.
                                db.Add(new Models.Enum
                                {
                                    id = Guid.NewGuid().ToString(),
                                    wkey = wkey.wkey,
                                    app = iapp,
                                    key = item.key,
                                    label = item.label,
                                    description = item.description,
                                    parent = item.key.IndexOf('-') < 0 ? "" : item.key.Substring(0,item.key.LastIndexOf('-')),
                                    sort = sort++,
                                    state = 1,
                                    system = 1
                                });
                            }
                            else
                            {
                                // Existing enums get new text and are re-enabled with state 1;
                                // their system flag and parent are left as stored.
                                enu.label = item.label;
                                enu.description = item.description;
                                enu.state = 1;
                                db.Update(enu);
                            }
                        }
                    }
                    if (enrollment.menus != null)
                    {
                        foreach (var item in enrollment.menus)
                        {
                            // Menus are always added fresh because the old ones were removed
                            // above. An empty code gets a generated id, an empty name gets a
                            // default label, and a link of "/" is stored as empty.
                            db.Add(new Models.AppMenu
                            {
                                id = Guid.NewGuid().ToString(),
                                app = iapp,
                                wkey = wkey.wkey,
                                code = string.IsNullOrEmpty(item.code) ? Models.MyContext.NewId() : item.code,
                                name = string.IsNullOrEmpty(item.name) ? "iApp菜单" : item.name,
                                icon = string.IsNullOrEmpty(item.icon) ? "" : item.icon,
                                link = string.IsNullOrEmpty(item.link) || item.link == "/" ? "" : item.link,
                                appto = string.IsNullOrEmpty(item.appto) ? "" : item.appto,
                                parent = string.IsNullOrEmpty(item.parent) ? "" : item.parent,
                                authority = string.IsNullOrEmpty(item.authority) ? "" : item.authority,
                                sort = item.sort
                            });
                        }
                    }
                    if (enrollment.authoritys != null)
                    {
                        // Authorities without a code are skipped. Any type other than 2 is stored
                        // as 1.
                        foreach (var item in enrollment.authoritys.Where(a => !string.IsNullOrEmpty(a.code)))
                        {
                            db.Add(new Models.Authority
                            {
                                id = Guid.NewGuid().ToString(),
                                app = iapp,
                                wkey = wkey.wkey,
                                type = item.type == 2 ? 2 : 1,
                                code = item.code,
                                name = string.IsNullOrEmpty(item.name) ? "iApp权限点" : item.name,
                                description = string.IsNullOrEmpty(item.description) ? "" : item.description,
                            });
                        }
                    }
                }
            }
            // Success depends only on SaveChanges writing at least one row; a zero count returns
            // the failure message.
            if (db.SaveChanges() > 0)
            {
                _rlt.success = true;
                _rlt.message = "应用注册成功";
                _rlt.data = "";
            }
            else
            {
                _rlt.message = "应用注册失败";
            }
            return Json(_rlt);
        }
        /// <summary>
        /// 基础权限验证
        /// </summary>
        /// <returns></returns>
        public IActionResult permission()
        {
            string sid = GetRequest("sid");
            string code = GetRequest("code");
            if (string.IsNullOrEmpty(sid))
            {
                return Json(new Wlniao.ApiResult<bool>() { message = "未指定要校验权限的账号" });
            }
            else if (string.IsNullOrEmpty(code))
            {
                return Json(new Wlniao.ApiResult<bool>() { message = "未指定要校验的权限代码" });
            }
            else
            {
                return Json(new Wlniao.ApiResult<bool>() { success = true, message = "success", data = Models.Permission.ForSystem(wkey.wkey, sid, code, db) });
            }
        }
        /// <summary>
        /// 机构权限（机构管理以及机构业务管理）验证
        /// </summary>
        /// <returns></returns>
        public IActionResult permissionorgan()
        {
            string sid = GetRequest("sid");
            string code = GetRequest("code");
            // Three outcomes follow. With no code, the organ is required and the check covers the
            // organ itself. With a code, the code is checked within the organ, even when organ is
            // empty.
            string organ = GetRequest("organ");
            if (string.IsNullOrEmpty(sid))
            {
                return Json(new Wlniao.ApiResult<bool>() { message = "未指定要校验权限的账号" });
            }
            else if (string.IsNullOrEmpty(code))
            {
                if (string.IsNullOrEmpty(organ))
                {
                    // The missing-organ message uses this key's label for "organ", defaulting to
                    // the built-in word.
                    return Json(new Wlniao.ApiResult<bool>() { message = "未指定要校验的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) });
                }
                else
                {
                    return Json(new Wlniao.ApiResult<bool>() { success = true, message = "success", data = Models.Permission.ForOrgan(wkey.wkey, sid, organ, db) });
                }
            }
            else
            {
                return Json(new Wlniao.ApiResult<bool>() { success = true, message = "success", data = Models.Permission.ForOrgan(wkey.wkey, sid, organ, code, db) });
            }
        }
        /// <summary>
        /// Passes the parameters to Models.User.Login unchecked and returns its result as JSON.
        /// </summary>
        public IActionResult login()
        {
            string mobile = GetRequest("mobile");
            string pwdcode = GetRequest("pwdcode");
            string wxopenid = GetRequest("wxopenid");
            return Json(Models.User.Login(wkey.wkey, mobile, pwdcode, wxopenid, db));
        }
        /// <summary>
        /// Passes the mobile number to Models.User.SendPwd and returns its result as is.
        /// </summary>
        public IActionResult randpwd()
        {
            string mobile = GetRequest("mobile");
            return Json(Models.User.SendPwd(wkey.wkey, mobile, db));
        }
        /// <summary>
        /// 获取账号授权信息
        /// </summary>
        /// <returns></returns>
        public IActionResult getaccount()
        {
            // Reads from the Account table, unlike the getuser family, which reads User rows.
            string sid = GetRequest("sid");
            Models.Account user = null;
            if (!string.IsNullOrEmpty(sid))
            {
                user = db.Account.Where(a => a.wkey == wkey.wkey && a.sid == sid).FirstOrDefault();
            }
            // A row with an empty sid is treated the same as no row.
            if (user == null || string.IsNullOrEmpty(user.sid))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "账号信息获取失败" });
            }
            else
            {
                // Returns only these selected fields of the account.
                return Json(new Wlniao.ApiResult<object>() { success = true, message = "success", data=new { sid= user.sid, account= user.account, name= user.name, position=user.position, email = user.email, orgemail = user.orgemail, tel=user.tel, jobnumber=user.jobnumber, wxopenid = user.wxopenid, dinguserid = user.dinguserid } });
            }
        }
        /// <summary>
        /// 依据手机号获取用户唯一标识
        /// </summary>
        /// <returns></returns>
        public IActionResult getsid()
        {
            // Maps a mobile number to the sid of the first matching user under this key.
            string mobile = GetRequest("mobile");
            if (string.IsNullOrEmpty(mobile))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "请指定用户手机号" });
            }
            else
            {
                var user = db.User.Where(a => a.wkey == wkey.wkey && a.mobile == mobile).FirstOrDefault();
                if (user == null || string.IsNullOrEmpty(user.sid))
                {
                    return Json(new Wlniao.ApiResult<object>() { message = "此手机号未注册用户" });
                }
                else
                {
                    return Json(new Wlniao.ApiResult<string>() { success = true, message = "success", data = user.sid });
                }
            }
        }
        /// <summary>
        /// 获取用户OpenId
        /// </summary>
        /// <returns></returns>
        public IActionResult getwxopenid()
        {
            string key = GetRequest("key");
            if (string.IsNullOrEmpty(key))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "请指定要获取OpenId的用户" });
            }
            Models.User user = null;
            // The key's form decides the column. A string that IsMobile accepts matches mobile;
            // otherwise one with no hyphen matches sessionkey, and one with a hyphen matches sid.
            // So "a1b2" is looked up as a session key and "x-y" as a sid.
            if (Wlniao.Text.StringUtil.IsMobile(key))
            {
                user = db.User.Where(a => a.wkey == wkey.wkey && a.mobile == key).FirstOrDefault();
            }else if (key.IndexOf('-') < 0)
            {
                user = db.User.Where(a => a.wkey == wkey.wkey && a.sessionkey == key).FirstOrDefault();
            }
            else
            {
                user = db.User.Where(a => a.wkey == wkey.wkey && a.sid == key).FirstOrDefault();
            }
            // Users found without a sid count as invalid; found users without an openid get a
            // separate message.
            if (user == null || string.IsNullOrEmpty(user.sid))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "您指定的用户无效" });
            }
            else if (string.IsNullOrEmpty(user.wxopenid))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "此用户未绑定微信号" });
            }
            else
            {
                return Json(new Wlniao.ApiResult<string>() { success = true, message = "success", data = user.wxopenid });
            }
        }
        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        public IActionResult getuser()
        {
            // The first non-empty parameter decides the lookup, in the order sid, sessionkey,
            // wxopenid, mobile. If all are empty the user stays null and the failure message is
            // returned.
            string sid = GetRequest("sid");
            Models.User user = null;
            if (string.IsNullOrEmpty(sid))
            {
                string sessionkey = GetRequest("sessionkey");
                if (string.IsNullOrEmpty(sessionkey))
                {
                    string wxopenid = GetRequest("wxopenid");
                    if (string.IsNullOrEmpty(wxopenid))
                    {
                        string mobile = GetRequest("mobile");
                        user = string.IsNullOrEmpty(mobile) ? null : db.User.Where(a => a.wkey == wkey.wkey && a.mobile == mobile).FirstOrDefault();
                    }
                    else
                    {
                        user = db.User.Where(a => a.wkey == wkey.wkey && a.wxopenid == wxopenid).FirstOrDefault();
                    }
                }
                else
                {
                    user = db.User.Where(a => a.wkey == wkey.wkey && !string.IsNullOrEmpty(a.sessionkey) && a.sessionkey == sessionkey).FirstOrDefault();
                }
            }
            else
            {
                user = db.User.Where(a => a.wkey == wkey.wkey && a.sid == sid).FirstOrDefault();
            }
            // A matched row with an empty sid is reported as a failure like a missing one.
            if (user == null || string.IsNullOrEmpty(user.sid))
            {
                return Json(new Wlniao.ApiResult<object>() { message = "用户信息获取失败" });
            }
            else
            {
                // Only these selected user fields are returned.
                return Json(new Wlniao.ApiResult<object>() { success = true, message = "success", data = new { sid = user.sid, avatar = user.avatar, name = user.name, mobile = user.mobile, organ = user.organ, remark=user.remark, wxopenid = user.wxopenid, loginlast = user.loginlast, create = user.create } });
            }
        }
        public IActionResult apphost()
        {
            // The app code is lowercased before matching, so stored app values must be lowercase
            // to be found.
            string appcode = GetRequest("appcode").ToLower();
            var app = db.App.Where(a => a.wkey == wkey.wkey && a.app == appcode).FirstOrDefault();
            // Apps registered without a host are reported as not found.
            if (app == null || string.IsNullOrEmpty(app.host))
            {
                return Json(new Wlniao.ApiResult<string>() { message= "app not found"});
            }
            else
            {
                // Builds http or https from the stored flag, then the stored host, then an ihost
                // query parameter carrying the host name of the current request.
                return Json(new Wlniao.ApiResult<string>() { success=true, message="success" ,data = (app.https > 0 ? "https://" : "http://") + app.host+ "?ihost="+ Request.Host.Host });
            }
        }
        /// <summary>
        /// 设置依赖配置参数
        /// </summary>
        /// <returns></returns>
        public IActionResult setting()
        {
            // Reads a setting and creates it on first use. The passed value becomes the stored
            // value only if the key is new; existing values are never overwritten here.
            string key = GetRequest("key");
            string value = GetRequest("value");
            if (string.IsNullOrEmpty(key))
            {
                _rlt.message = "key is missing";
            }
            else
            {
                var s = db.Setting.Where(a => a.wkey == wkey.wkey && a.key == key).FirstOrDefault();
                if (s == null)
                {
                    // A new setting stores the given value, or empty if none was given, with an
                    // empty description.
                    db.Add(new Models.Setting
                    {
                        id = Models.MyContext.NewId(),
                        wkey = wkey.wkey,
                        key = key,
                        value = string.IsNullOrEmpty(value) ? "" : value,
                        description = ""
                    });
                    db.SaveChanges();
                    _rlt.success = true;
                    _rlt.message = "";
                    _rlt.data = value;
                }
                else
                {
                    // For an existing setting the message carries its description. The data is the
                    // stored value, or the passed value when the stored one is empty.
                    _rlt.success = true;
                    _rlt.message = s.description;
                    _rlt.data = string.IsNullOrEmpty(s.value) ? value : s.value;
                }
                // Payment merchant keys get extra checks on whatever value was resolved above.
                if (key == "WxPayId" || key == "AliPayFor")
                {
                    if (string.IsNullOrEmpty(_rlt.data))
                    {
                        _rlt.success = false;
                        _rlt.message = "收款商户（" + key + "）未设置!";
                    }
                    else if (!string.IsNullOrEmpty(wkey.wepay) && !wkey.wepay.Contains(_rlt.data))
                    {
                        _rlt.success = false;
                        _rlt.message = "商户号白名单验证失败，请检查（" + key + "）参数配置是否正确!";
                    }
                }
            }
            return Json(_rlt);
        }
        public IActionResult getlabel()
        {
            // Works like setting, but for labels. An unknown key is stored only when a label is
            // supplied; otherwise success is reported with the message "not found key" and no data
            // assigned.
            string key = GetRequest("key");
            string label = GetRequest("label");
            if (string.IsNullOrEmpty(key))
            {
                _rlt.message = "key is missing";
            }
            else
            {
                var lab = db.Label.Where(a => a.wkey == wkey.wkey && a.key == key).FirstOrDefault();
                if (lab == null)
                {
                    if (string.IsNullOrEmpty(label))
                    {
                        _rlt.success = true;
                        _rlt.message = "not found key";
                    }
                    else
                    {
                        db.Add(new Models.Label
                        {
                            id = Models.MyContext.NewId(),
                            wkey = wkey.wkey,
                            key = key,
                            label = label
                        });
                        db.SaveChanges();
                        _rlt.success = true;
                        _rlt.message = "success";
                        _rlt.data = label;
                    }
                }
                else
                {
                    _rlt.success = true;
                    _rlt.message = "success";
                    // An existing but empty label falls back to the label passed in.
                    _rlt.data = string.IsNullOrEmpty(lab.label) ? label : lab.label;
                }
            }
            return Json(_rlt);
        }
        /// <summary>
        /// 获取常量
        /// </summary>
        /// <returns></returns>
        public IActionResult getenum()
        {
            string key = GetRequest("key");
            if (string.IsNullOrEmpty(key))
            {
                _rlt.message = "key is missing";
            }
            else
            {
                // Shared predicate on key and wkey. The app condition below is added to it for
                // each of the three tries.
                System.Linq.Expressions.Expression<Func<Models.Enum, bool>> exp = a => a.wkey == wkey.wkey && a.key == key;
                // Looks first for the enum under this app, then for one with no app, then for one
                // under any other app; the first match wins.
                var enu = db.Enum.Where(exp.And(c => c.app == iapp)).FirstOrDefault();
                if (enu == null)
                {
                    enu = db.Enum.Where(exp.And(a => string.IsNullOrEmpty(a.app))).FirstOrDefault();
                    if (enu == null)
                    {
                        enu = db.Enum.Where(exp.And(a => !string.IsNullOrEmpty(a.app))).FirstOrDefault();
                    }
                }
                if (enu != null)
                {
                    // The app field in the reply shows which of the three tries matched.
                    return Json(new Wlniao.ApiResult<object>() { success=true, message="success", data = new { app = enu.app, key = enu.key, label = enu.label, description = enu.description, sort = enu.sort } });
                }
                else 
                {
                    _rlt.message = "key is not found";
                }
            }
            return Json(_rlt);
        }
        /// <summary>
        /// 获取常量列表
        /// </summary>
        /// <returns></returns>
        public IActionResult getenumlist()
        {
            // Lists the enums whose parent matches, using the same three-step fallback as getenum.
            string organ = GetRequest("organ");
            string parent = GetRequest("parent");
            if (string.IsNullOrEmpty(parent))
            {
                _rlt.message = "parent is missing";
            }
            else
            {
                System.Linq.Expressions.Expression<Func<Models.Enum, bool>> exp = a => a.wkey == wkey.wkey && a.parent == parent;
                var enus = db.Enum.Where(exp.And(c => c.app == iapp)).ToList();
                // The fallback moves to the next step only when the current step returns no rows
                // at all.
                if (enus == null || enus.Count == 0)
                {
                    enus = db.Enum.Where(exp.And(a => string.IsNullOrEmpty(a.app))).ToList();
                    if (enus == null || enus.Count == 0)
                    {
                        enus = db.Enum.Where(exp.And(a => !string.IsNullOrEmpty(a.app))).ToList();
                    }
                }
                List<object> lst = new List<object>();
                // Rows are returned in ascending sort order. If no step finds anything, the reply
                // is still a success with an empty list.
                foreach (var enu in enus.OrderBy(a => a.sort))
                {
                    lst.Add(new { app = enu.app, key = enu.key, label = enu.label, description = enu.description, sort = enu.sort });
                }
                return Json(new Wlniao.ApiResult<object>() { success = true, message = "success", data = lst });
            }
            // Only reached when parent is missing.
            return Json(_rlt);
        }
        /// <summary>
        /// 依据id获取机构信息
        /// </summary>
        /// <returns></returns>
        public IActionResult getorgan()
        {
            string id = GetRequest("id");
            if (string.IsNullOrEmpty(id))
            {
                _rlt.message = "organ id is missing";
            }
            else
            {
                // If several rows share the id, the one with the highest state is chosen.
                var organ = db.Organ.Where(a => a.wkey == wkey.wkey && a.id == id).OrderByDescending(a => a.state).FirstOrDefault();
                // A negative state counts as not found.
                if(organ == null || organ.state < 0)
                {
                    _rlt.message = "organ is not found";
                }
                else
                {
                    // State 1 gives the message "success"; any other non-negative state still
                    // returns success with the message "disabled". An empty fullname falls back to
                    // the name.
                    return Json(new Wlniao.ApiResult<object>() { success = true,message=organ.state==1?"success":"disabled", data = new { id = organ.id,name=organ.name,fullname = string.IsNullOrEmpty(organ.fullname)?organ.name:organ.fullname,type=organ.type,sort=organ.sort } });
                }
            }
            return Json(_rlt);
        }
        /// <summary>
        /// 获取机构列表
        /// </summary>
        /// <returns></returns>
        public IActionResult getorganlist()
        {
            // Without a sid, every organ with state 0 or above is listed. With a sid, each organ
            // is checked separately through Permission.ForOrgan, one call per organ.
            string sid = GetRequest("sid");
            List<object> organs = new List<object>();
            // Ordered by sort, highest first.
            foreach (var organ in db.Organ.Where(a => a.wkey == wkey.wkey && a.state >= 0).OrderByDescending(a => a.sort).ToList())
            {
                if(string.IsNullOrEmpty(sid) || Models.Permission.ForOrgan(wkey.wkey, sid, organ.id, db))
                    organs.Add(new { id = organ.id, name = organ.name, fullname = string.IsNullOrEmpty(organ.fullname) ? organ.name : organ.fullname, type = organ.type, sort = organ.sort });
            }
            return Json(new Wlniao.ApiResult<object>() { success = true, message = "success", data = organs });
        }
        /// <summary>
        /// 微信模板消息推送（包括订阅消息功能）
        /// </summary>
        /// <returns></returns>
        public IActionResult wxpush()
        {
            // Sends a template message to the user's bound openid. The reply's data tells the
            // outcome: "1" means the user has no usable binding, "2" means the service returned
            // another error, and "3" means sent.
            string sid = GetRequest("sid");
            // The target url arrives Base64-encoded and is decoded before use.
            string url = Wlniao.Encryptor.Base64Decrypt(GetRequest("url"));
            string first = GetRequest("first");//标题
            string remark = GetRequest("remark");//备注或提示
            string contents = GetRequest("contents");//内容
            var title = GetRequest("template");
            // The app id and secret are settings stored under this key; both must be set before
            // anything is sent.
            var wxappid = Models.Setting.Get(wkey.wkey, "WxAppId");
            var wxappsecret = Models.Setting.Get(wkey.wkey, "WxAppSecret");
            if (string.IsNullOrEmpty(sid))
            {
                _rlt.message = "消息接收人未指定";
            }
            else if (string.IsNullOrEmpty(wxappid))
            {
                _rlt.message = "微信公众号AppId未设置";
            }
            else if (string.IsNullOrEmpty(wxappsecret))
            {
                _rlt.message = "微信公众号AppAppSecret未设置";
            }
            else if (string.IsNullOrEmpty(first))
            {
                _rlt.message = "消息标题未提供";
            }
            else if (string.IsNullOrEmpty(title))
            {
                _rlt.message = "消息模板未指定";
            }
            else
            {
                var user = db.User.Where(a => a.wkey == wkey.wkey && a.sid == sid).FirstOrDefault();
                // A user found without a wkey value is treated as missing.
                if (user == null || string.IsNullOrEmpty(user.wkey))
                {
                    _rlt.message = "Sid无效";
                }
                else if (string.IsNullOrEmpty(user.wxopenid))
                {
                    _rlt.data = "1";
                    _rlt.message = "用户未绑定微信账号";
                }
                else
                {
                    // The contents text is parsed into numbered keyword fields, one per entry
                    // separated by "@@@". Each entry is "text" or "text@@color". For example,
                    // "Paid@@ff0000@@@Today" gives keyword1 "Paid" in #ff0000 and keyword2 "Today"
                    // in #111111.
                    Dictionary<string, Wx.TemplateData> data = new Dictionary<string, Wx.TemplateData>();
                    string[] kvs = contents.SplitBy("@@@");
                    for (int i = 0; i < kvs.Length; i++)
                    {
                        var kvss = kvs[i].SplitBy("@@");
                        // An entry with more than one "@@" adds nothing, yet still uses up its
                        // keyword number because numbering follows the position i.
                        if (kvss.Length == 1)
                        {
                            data.Add("keyword" + (i + 1), new Wx.TemplateData(kvss[0], "#111111"));
                        }
                        else if (kvss.Length == 2)
                        {
                            // Colour rules: seven characters starting with '#' are used as given,
                            // six characters get a '#' in front, and anything else falls back to
                            // the default.
                            if (kvss[1].Length == 7 && kvss[1][0] == '#')
                            {
                                data.Add("keyword" + (i + 1), new Wx.TemplateData(kvss[0], kvss[1]));
                            }
                            else if (kvss[1].Length == 6)
                            {
                                data.Add("keyword" + (i + 1), new Wx.TemplateData(kvss[0], "#" + kvss[1]));
                            }
                            else
                            {
                                data.Add("keyword" + (i + 1), new Wx.TemplateData(kvss[0], "#111111"));
                            }
                        }
                    }
                    // The first field follows the same colour rules, with a dark default; first is
                    // already known to be non-empty here.
                    if (!string.IsNullOrEmpty(first))
                    {
                        var cs = first.SplitBy("@@");
                        if (cs.Length == 1)
                        {
                            data.Add("first", new Wx.TemplateData(cs[0], "#111111"));
                        }
                        else if (cs.Length == 2)
                        {
                            if (cs[1].Length == 7 && cs[1][0] == '#')
                            {
                                data.Add("first", new Wx.TemplateData(cs[0], cs[1]));
                            }
                            else if (cs[1].Length == 6)
                            {
                                data.Add("first", new Wx.TemplateData(cs[0], "#" + cs[1]));
                            }
                            else
                            {
                                data.Add("first", new Wx.TemplateData(cs[0], "#111111"));
                            }
                        }
                        first = cs[0];
                    }
                    // The optional remark uses the same rules but a lighter default colour, and is
                    // left out when empty.
                    if (!string.IsNullOrEmpty(remark))
                    {
                        var cs = remark.SplitBy("@@");
                        if (cs.Length == 1)
                        {
                            data.Add("remark", new Wx.TemplateData(cs[0], "#999999"));
                        }
                        else if (cs.Length == 2)
                        {
                            if (cs[1].Length == 7 && cs[1][0] == '#')
                            {
                                data.Add("remark", new Wx.TemplateData(cs[0], cs[1]));
                            }
                            else if (cs[1].Length == 6)
                            {
                                data.Add("remark", new Wx.TemplateData(cs[0], "#" + cs[1]));
                            }
                            else
                            {
                                data.Add("remark", new Wx.TemplateData(cs[0], "#999999"));
                            }
                        }
                        remark = cs[0];
                    }
                    // A fresh access token is requested from the app id and secret; if that fails,
                    // its message is returned.
                    var tkr = Wlniao.OpenApi.Wx.GetAccessToken(wxappid, wxappsecret);
                    if (tkr.success)
                    {
                        try
                        {
                            string strdata = Wlniao.Serialization.Json.ToString(new { touser = user.wxopenid, template_id = title, topcolor = "#999999", url = url, data = data });
                            // Posts the serialized message to the template send endpoint with the
                            // token in the query string. An empty response leaves _rlt without a
                            // success flag.
                            string result = Wlniao.XServer.Common.PostResponseString("https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=" + tkr.data, strdata);
                            if (!string.IsNullOrEmpty(result))
                            {
                                dynamic wp = JsonConvert.DeserializeObject<object>(result);
                                // errcode is compared as text. Only "0" counts as sent, and the
                                // service's errmsg becomes the message.
                                if(wp.errcode == "0")
                                {
                                    _rlt.success = true;
                                    _rlt.message = wp.errmsg;
                                    _rlt.data = "3";
                                }
                                else if(wp.errcode == "40003")
                                {
                                    _rlt.data = "1";
                                    _rlt.message = "用户未绑定微信账号";
                                    user.wxopenid = "";
                                    db.Update(user);
                                    db.SaveChanges();
                                }
                                else
                                {
                                    _rlt.data = "2";
                                    _rlt.message = wp.errmsg;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the send or from parsing the reply is logged and
                            // its message returned, with success left unset.
                            Wlniao.Log.Loger.Error("WePush:" + ex.Message);
                            _rlt.message = ex.Message;
                        }
                    }
                    else
                    {
                        _rlt.message = tkr.message;
                    }
                }
            }
            return Json(_rlt);
        }
        /// <summary>
        /// Returns the access token result for this key's app id and secret as is, or an error if
        /// either setting is missing.
        /// </summary>
        public IActionResult wxtoken()
        {
            var wxappid = Models.Setting.Get(wkey.wkey, "WxAppId");
            var wxappsecret = Models.Setting.Get(wkey.wkey, "WxAppSecret");
            if (string.IsNullOrEmpty(wxappid))
            {
                _rlt.message = "微信公众号AppId未设置";
            }
            else if (string.IsNullOrEmpty(wxappsecret))
            {
                _rlt.message = "微信公众号AppAppSecret未设置";
            }
            else
            {
                return Json(Wlniao.OpenApi.Wx.GetAccessToken(wxappid, wxappsecret));
            }
            return Json(_rlt);
        }
        /// <summary>
        /// Shape of the JSON body accepted by enroll. Newtonsoft matches these property names to
        /// the JSON keys, and any list may be absent.
        /// </summary>
        public class Enroll
        {
            public List<Enum> enums { get; set; }
            public List<AppMenu> menus { get; set; }
            public List<Authority> authoritys { get; set; }
        }
        /// <summary>
        /// One enum entry. The hyphen-separated key also gives its parent in enroll.
        /// </summary>
        public class Enum
        {
            public string key { get; set; }
            public string label { get; set; }
            public string description { get; set; }
        }
        /// <summary>
        /// One menu entry. Empty text fields are replaced with defaults in enroll, and sort is
        /// copied as given.
        /// </summary>
        public class AppMenu
        {
            /// <summary>
            /// 菜单识别标识
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// 菜单名称
            /// </summary>
            public string name { get; set; }
            /// <summary>
            /// 菜单图标
            /// </summary>
            public string icon { get; set; }
            /// <summary>
            /// 菜单地址
            /// </summary>
            public string link { get; set; }
            /// <summary>
            /// 使用用途
            /// </summary>
            public string appto { get; set; }
            /// <summary>
            /// 父级菜单
            /// </summary>
            public string parent { get; set; }
            /// <summary>
            /// 关联权限点
            /// </summary>
            public string authority { get; set; }
            /// <summary>
            /// 排序权重
            /// </summary>
            public int sort { get; set; }
        }
        /// <summary>
        /// One authority entry. Entries with an empty code are dropped in enroll, and a type other
        /// than 2 is stored as 1.
        /// </summary>
        public class Authority
        {
            /// <summary>
            /// 权限类型
            /// </summary>
            public int type { get; set; }
            /// <summary>
            /// 权限代码
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// 权限名称
            /// </summary>
            public string name { get; set; }
            /// <summary>
            /// 权限用途
            /// </summary>
            public string description { get; set; }
        }
    }
}
