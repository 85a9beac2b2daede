/*
 * Serves a per-tenant user centre. It resolves the tenant from the request host, signs users in by
 * mobile code or WeChat openid, and sends them back to a return address with a session key added.
 * Request state lives in cookies: "wxsid" holds the AES-encrypted user sid, "okey" holds either an
 * encrypted openid waiting to be bound or the plain marker "logout", and "back" holds a Base64
 * return address. Without a callback parameter the action answers with pages, redirects and JSON;
 * with one it answers as JSONP. An unknown host, or one whose key carries Content, gets a 404 page
 * or a JSONP failure.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Wlniao;
using Wlniao.i;
using ICSharpCode.SharpZipLib.Zip;
using Wlniao.Text;
namespace WebSite.Controllers
{
    public class ucenterController : XCoreController
    {
        /// <summary>
        /// Accepts a dotted chain of JavaScript identifiers, such as "cb" or "jQuery1_2.done";
        /// names with brackets, dashes, spaces or quotes fail.
        /// </summary>
        private static readonly Regex CallbackNamePattern = new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$", RegexOptions.Compiled);
        private static bool IsCallbackName(string name)
        {
            // The callback is written verbatim in front of every JSONP body, so only names of at
            // most 128 characters that match the pattern pass. The length test runs first, so
            // overlong input never reaches the regex.
            return name.Length <= 128 && CallbackNamePattern.IsMatch(name);
        }
        /// <summary>
        /// Op comes from the argument first and falls back to the "do" query value; it selects the
        /// branch below.
        /// </summary>
        public IActionResult index(string op)
        {
            // A null key, or a key with non-empty Content, sends the request to the 404 branch at
            // the end.
            var okey = wKey.Get(Request.Host.Host);
            string callback = Request.Query.ContainsKey("callback") ? Request.Query["callback"].ToString() : "";
            if (!string.IsNullOrEmpty(callback) && !IsCallbackName(callback))
            {
                // An invalid callback is rejected before any cookie or database work.
                return BadRequest();
            }
            if (string.IsNullOrEmpty(op))
            {
                op = Request.Query.ContainsKey("do") ? Request.Query["do"].ToString() : "";
            }
            string back = GetCookies("back");
            if (!string.IsNullOrEmpty(back))
            {
                // The cookie stores the address Base64-encoded; a decoded value that does not
                // start with "http" is dropped.
                back = Encryptor.Base64Decrypt(back);
                if (!back.StartsWith("http"))
                {
                    back = "";
                }
            }
            if (okey != null && string.IsNullOrEmpty(okey.Content))
            {
                var context = new Models.MyContext();
                // CookieSafe is the AES key for every cookie this action encrypts or decrypts, so
                // reads and writes must use the same tenant setting.
                string _appkey = Models.Setting.Get(okey.wkey, "CookieSafe", "", context);
                // A missing wxsid cookie leaves _sid empty, and an empty _sid is treated as not
                // logged in.
                string _sid = Request.Cookies.ContainsKey("wxsid") ? Encryptor.AesDecrypt(Request.Cookies["wxsid"].ToString(), _appkey) : "";
                if (string.IsNullOrEmpty(callback))
                {
                    // The back query value overrides the cookie. "clear" removes it, a value
                    // starting with http is stored Base64-encoded, and any other value is taken as
                    // already encoded, stored as given and decoded for use.
                    if (Request.Query.ContainsKey("back"))
                    {
                        back = Request.Query["back"].ToString();
                        if (back == "clear")
                        {
                            back = "";
                            Response.Cookies.Delete("back");
                        }
                        else if (back.StartsWith("http"))
                        {
                            Response.Cookies.Append("back", Encryptor.Base64Encrypt(back));
                        }
                        else
                        {
                            Response.Cookies.Append("back", back);
                            back = Encryptor.Base64Decrypt(back);
                        }
                    }
                    // 只返回本站或本租户已注册应用的地址
                    if (!string.IsNullOrEmpty(back) && !(Uri.TryCreate(back, UriKind.Absolute, out var backUri) && (backUri.Authority == Request.Host.Value || context.App.Any(a => a.wkey == okey.wkey && a.host == backUri.Authority))))
                    {
                        back = "";
                    }
                    if (string.IsNullOrEmpty(_sid))
                    {
                        // The openid comes from the toolkitId query first, then from the encrypted
                        // okey cookie. The "logout" marker written at logout skips the cookie, so
                        // the user is not signed straight back in.
                        string wxopenid = Request.Query["toolkitId"].ToString();
                        if (string.IsNullOrEmpty(wxopenid))
                        {
                            var _okey = GetCookies("okey");
                            if (_okey != "logout")
                            {
                                wxopenid = Encryptor.AesDecrypt(_okey, _appkey);
                            }
                        }
                        // sendpwd and login are called from the login page and return JSON;
                        // failure responses carry only the message, with no success field.
                        if (op == "sendpwd")
                        {
                            var rlts = Models.User.SendPwd(okey.wkey, GetRequest("mobile"), context);
                            if (rlts.success)
                            {
                                return Json(new
                                {
                                    success = rlts.success,
                                    message = "随机密码发送成功，请注意查收手机短信"
                                });
                            }
                            return Json(new
                            {
                                message = rlts.message
                            });
                        }
                        else if (op == "login")
                        {
                            // A pending openid is passed in so the login can bind it to the
                            // account.
                            var rlts = Models.User.Login(okey.wkey, GetRequest("mobile"), GetRequest("vcode"), wxopenid == "logout" ? "" : wxopenid, context);
                            if (rlts.success)
                            {
                                // The parked openid cookie is dropped once login succeeds. The new
                                // wxsid cookie lasts one year, and the session key is looked up by
                                // the sid returned in rlts.data.
                                Response.Cookies.Delete("okey");
                                Response.Cookies.Append("wxsid", Encryptor.AesEncrypt(rlts.data, _appkey), new Microsoft.AspNetCore.Http.CookieOptions
                                {
                                    Expires = DateTime.Now.AddYears(1)
                                });
                                return Json(new
                                {
                                    success = rlts.success,
                                    message = "登录成功",
                                    session = context.User.Where(a => a.wkey == okey.wkey && a.sid == rlts.data).Select(a => a.sessionkey).FirstOrDefault()
                                });
                            }
                            return Json(new
                            {
                                message = rlts.message
                            });
                        }
                        //获取微信openid
                        string wxappid = Models.Setting.Get(okey.wkey, "WxAppId", "", context);
                        string wxappsecret = Models.Setting.Get(okey.wkey, "WxAppSecret", "", context);
                        // The request is sent to the OAuth page only inside the WeChat browser,
                        // when no openid is known yet and both app settings are present; OAuth
                        // returns to /ucenter on this host.
                        if (UserAgent.Contains("MicroMessenger") && string.IsNullOrEmpty(wxopenid) && !string.IsNullOrEmpty(wxappid) && !string.IsNullOrEmpty(wxappsecret))
                        {
                            var acc = Wlniao.OpenApi.Wx.GetAccessToken(wxappid, wxappsecret);
                            if (acc.success)
                            {
                                return Redirect("https://openapi.wlniao.com/wx/auth?appid=" + wxappid + "&scope=snsapi_userinfo&redirect_uri=" + Wlniao.Text.StringUtil.UrlEncode("http://" + Request.Host.Value + "/ucenter"));
                            }
                            else
                            {
                                // If getting the token fails, errorMsg is set and control falls
                                // through to the login view.
                                errorMsg = acc.message;
                            }
                        }
                        else if (StringExtend.IsNotNullAndEmpty(wxopenid) && wxopenid != "logout")
                        {
                            var u = context.User.Where(a => a.wkey == okey.wkey && a.wxopenid == wxopenid).FirstOrDefault();
                            if (u == null || string.IsNullOrEmpty(u.sid))
                            {
                                // An unknown or unbound openid is parked in the okey cookie so a
                                // later login call can bind it.
                                Response.Cookies.Append("okey", Encryptor.AesEncrypt(wxopenid, _appkey));
                            }
                            else
                            {
                                _sid = u.sid;
                                // A bound openid logs in directly: a fresh 42-character lower-case
                                // session key and the Unix login time are saved before any
                                // redirect.
                                u.sessionkey = StringUtil.CreateRndStrE(42).ToLower();
                                u.loginlast = DateTools.GetUnix();
                                context.Update(u);
                                context.SaveChanges();
                                if (string.IsNullOrEmpty(back))
                                {
                                    // This cookie lasts one day, unlike the one-year cookie from
                                    // mobile login; the redirect then lands in the logged-in
                                    // branch.
                                    Response.Cookies.Append("wxsid", Encryptor.AesEncrypt(_sid, _appkey), new Microsoft.AspNetCore.Http.CookieOptions
                                    {
                                        Expires = DateTime.Now.AddDays(1)
                                    });
                                    //如果没有指定返回地址直接登录页面
                                    return Redirect("/ucenter");
                                }
                                else
                                {
                                    Response.Cookies.Delete("back");
                                    if (back.IndexOf('?') < 0)
                                    {
                                        back = back + "?session=" + u.sessionkey;
                                    }
                                    else
                                    {
                                        back = back + "&session=" + u.sessionkey;
                                    }
                                    return Redirect(back);
                                }
                            }
                        }
                        //没有微信openid或绑定用
                        string wxorgan = Models.Setting.Get(okey.wkey, "OrganName", "", context);
                        // The footer uses the OrganName setting and falls back to the tenant
                        // domain.
                        ViewBag.Description = "&copy; " + (string.IsNullOrEmpty(wxorgan) ? okey.Domain : wxorgan);
                        return View("~/Views/ucenter/login.cshtml");
                    }
                    else if (op == "unbind")
                    {
                        //取消微信绑定
                        var _us = context.User.Where(a => a.wkey == okey.wkey && a.sid == _sid).FirstOrDefault();
                        // Unbinding only empties wxopenid on the user matched by tenant and sid;
                        // the login session stays.
                        if (_us != null)
                        {
                            _us.wxopenid = "";
                            context.Update(_us);
                            context.SaveChanges();
                            return Json(new { success = true });
                        }
                        return Json(new { success = false });
                    }
                    else if (op == "logout")
                    {
                        // Logout blanks the stored session key, deletes wxsid, and writes the
                        // plain "logout" marker into okey to block automatic openid login.
                        var _us = context.User.Where(a => a.wkey == okey.wkey && a.sid == _sid).FirstOrDefault();
                        if (_us != null)
                        {
                            _us.sessionkey = "";
                            context.Update(_us);
                            context.SaveChanges();
                        }
                        if (string.IsNullOrEmpty(back))
                        {
                            // With no return address the user goes back to /ucenter, which then
                            // shows the login page.
                            back = "/ucenter";
                        }
                        else
                        {
                            Response.Cookies.Delete("back");
                        }
                        Response.Cookies.Delete("wxsid");
                        Response.Cookies.Append("okey", "logout");
                        return Redirect(back);
                    }
                    // With no return address, a logged-in user sees the profile page; otherwise
                    // they are sent back with a session key.
                    if (string.IsNullOrEmpty(back))
                    {
                        //判断是否登录了
                        var us = context.User.Where(a => a.wkey == okey.wkey && a.sid == _sid).FirstOrDefault();
                        // A wxsid that decrypts to a sid with no matching user is deleted, and the
                        // reload shows the login view.
                        if (us == null)
                        {
                            Response.Cookies.Delete("wxsid");
                            return Redirect("/ucenter");
                        }
                        string wxorgan = Models.Setting.Get(okey.wkey, "OrganName", "", context);
                        ViewBag.Description = "&copy; " + (string.IsNullOrEmpty(wxorgan) ? okey.Domain : wxorgan);
                        ViewBag.NickName = string.IsNullOrEmpty(us.name) ? "新用户" : us.name;
                        ViewBag.Weixin = string.IsNullOrEmpty(us.wxopenid) ? "未绑定" : "已绑定";
                        // The view gets "weixin" only for requests from the WeChat browser.
                        ViewBag.UserAgent = UserAgent.Contains("MicroMessenger") ? "weixin" : "";
                        ViewBag.Mobile = us.mobile;
                        return View();
                    }
                    else
                    {
                        Response.Cookies.Delete("back");
                        // A return address that already contains "session" anywhere is left as is.
                        // Otherwise the current session key is appended, joined by "?" or "&" as
                        // in the openid branch.
                        if (!back.Contains("session"))
                        {
                            if (back.IndexOf('?') < 0)
                            {
                                back = back + "?session=" + Models.User.GetSessionKey(okey.wkey, _sid, context);
                            }
                            else
                            {
                                back = back + "&session=" + Models.User.GetSessionKey(okey.wkey, _sid, context);
                            }
                        }
                        return Redirect(back);
                    }

                }
                else
                {
                    // In JSONP mode an anonymous visitor still gets success true with an empty
                    // session, so callers tell login state from the session field.
                    if (string.IsNullOrEmpty(_sid))
                    {
                        return new ContentResult
                        {
                            Content = callback + "({\"success\":true,\"session\":\"\",\"message\":\"\"})",
                            ContentType = "text/javascript;charset=utf-8"
                        };
                    }
                    // Logout matches the page branch but answers in JSONP and writes no okey
                    // marker.
                    if (op == "logout")
                    {
                        var _us = context.User.Where(a => a.wkey == okey.wkey && a.sid == _sid).FirstOrDefault();
                        if (_us != null)
                        {
                            _us.sessionkey = "";
                            context.Update(_us);
                            context.SaveChanges();
                        }
                        Response.Cookies.Delete("back");
                        Response.Cookies.Delete("wxsid");
                        return new ContentResult
                        {
                            Content = callback + "({\"success\":true,\"session\":\"\",\"message\":\"logout\"})",
                            ContentType = "text/javascript;charset=utf-8"
                        };
                    }
                    // A logged-in visitor gets the session key looked up by tenant and sid.
                    return new ContentResult
                    {
                        Content = callback + "({\"success\":true,\"session\":\"" + Models.User.GetSessionKey(okey.wkey, _sid, context) + "\",\"message\":\"login\"})",
                        ContentType = "text/javascript;charset=utf-8"
                    };
                }
            }
            else
            {
                if (string.IsNullOrEmpty(callback))
                {
                    // The error page template is filled by string replacement with a fixed 404
                    // message and the controller's errorTitle and errorIcon.
                    return new ContentResult
                    {
                        Content = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>".Replace("{{errorMsg}}", "404 您访问的地址无效").Replace("{{errorTitle}}", errorTitle).Replace("{{errorIcon}}", errorIcon),
                        ContentType = "text/html;charset=utf-8"
                    };
                }
                else
                {
                    // JSONP callers get success false with logout true, so the client can treat
                    // them as signed out.
                    return new ContentResult
                    {
                        Content = callback + "({\"success\":false,\"logout\":true,\"message\":\"404 您访问的地址无效\"})",
                        ContentType = "text/javascript;charset=utf-8"
                    };
                }
            }
        }
    }
}
