/*
 * Serves the admin home page, the admin sign-in form, a small JavaScript helper and redirects to
 * registered apps, all scoped to the current tenant key. A successful POST to login puts the data
 * returned by Account.Login into the sid cookie, AES-encrypted with the tenant's CookieSafe
 * setting, and then redirects to the home page. index reads the current session through _Sid to
 * show the account name and filter the menus.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebSite.Controllers
{
    /// <summary>
    /// 站点首页、后台登录、JS接口及应用跳转
    /// </summary>
    public class xcenterController : BaseController
    {
        /// <summary>
        /// 管理后台首页：功能入口及当前账号可用的应用菜单
        /// </summary>
        public IActionResult index()
        {
            ViewBag.Name = Models.Account.GetName(wkey.wkey, _Sid, db);
            // Menus are sorted by the database, then filtered in memory. A menu with an empty
            // authority is shown to everyone; otherwise Permission.ForMenu decides, with no extra
            // granted codes.
            ViewBag.Menus = db.AppMenu.Where(a => a.wkey == wkey.wkey).OrderBy(a => a.sort).ToList()
                .Where(a => string.IsNullOrEmpty(a.authority) || Models.Permission.ForMenu(wkey.wkey, _Sid, a.authority, new string[0], db)).ToList();
            return View();
        }
        /// <summary>
        /// 管理后台登录
        /// </summary>
        [AllowAnonymous]
        public IActionResult login()
        {
            // A GET only renders the form; a failed POST renders it again with the login message.
            if (Request.Method == "POST")
            {
                var result = Models.Account.Login(wkey.wkey, GetRequest("account"), GetRequestNoSecurity("password"), db);
                if (result.success)
                {
                    Response.Cookies.Append(SidCookie, Wlniao.Encryptor.AesEncrypt(result.data, Models.Setting.Get(wkey.wkey, "CookieSafe", "", db)));
                    return Redirect("/");
                }
                ViewBag.Message = result.message;
            }
            return View();
        }
        /// <summary>
        /// 应用页面读取用户中心会话的脚本
        /// </summary>
        [AllowAnonymous]
        public IActionResult jsapi()
        {
            // ucenter.session(fn) registers a one-shot global callback with a timestamped name,
            // then loads /ucenter from this host as a script that calls it. The callback deletes
            // itself before passing the result to fn.
            var script = "var ucenter={session:function(fn){var name='ucenter_'+new Date().getTime();window[name]=function(r){delete window[name];fn(r);};"
                + "var s=document.createElement('script');s.src='//" + Request.Host.Value + "/ucenter?callback='+name;document.head.appendChild(s);}};";
            return Content(script, "text/javascript;charset=utf-8");
        }
        /// <summary>
        /// 跳转到已注册的应用
        /// </summary>
        [AllowAnonymous]
        public IActionResult app(string app, string path1, string path2)
        {
            // The app code is lowercased before lookup, and ToLower throws if app is null. An
            // unknown app, or one with no host, gives 404.
            var mod = db.App.Where(a => a.wkey == wkey.wkey && a.app == app.ToLower()).FirstOrDefault();
            if (mod == null || string.IsNullOrEmpty(mod.host))
            {
                return NotFound();
            }
            var path = string.IsNullOrEmpty(path1) ? "" : "/" + path1 + (string.IsNullOrEmpty(path2) ? "" : "/" + path2);
            return Redirect((mod.https > 0 ? "https://" : "http://") + mod.host + path + "?ihost=" + Request.Host.Host + (Request.QueryString.HasValue ? "&" + Request.QueryString.Value.Substring(1) : ""));
        }
    }
}
