/*
 * Gates every admin action by host and session. It loads the licence record for the request's host
 * name and, when that record carries Content, answers with it and stops. Otherwise it decrypts the
 * sid cookie with the tenant's CookieSafe setting and accepts the sid only if an Account row of
 * that wkey has it. Unknown sids go to /login unless the action allows anonymous access. Right and
 * NoRight then check and refuse codes for the accepted sid.
 */
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao;

namespace WebSite.Controllers
{
    /// <summary>
    /// 管理后台基础控制器：授权域名、登录账号与权限校验
    /// </summary>
    public class BaseController : XCoreController
    {
        /// <summary>
        /// 后台登录Cookie名称
        /// </summary>
        public const string SidCookie = "xsid";
        protected Models.MyContext db = new Models.MyContext();
        protected Wlniao.i.wKey wkey;
        protected string _Sid = "";
        protected string _OrganId = "";
        protected bool _SingleOrgans;
        protected string ClientIP = "";
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            wkey = Wlniao.i.wKey.Get(Request.Host.Host);
            if (!string.IsNullOrEmpty(wkey.Content))
            {
                filterContext.Result = Content(wkey.Content);
                return;
            }
            _SingleOrgans = wkey.organ == 1;
            ClientIP = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "";
            var sid = Encryptor.AesDecrypt(GetCookies(SidCookie), Models.Setting.Get(wkey.wkey, "CookieSafe", "", db));
            if (db.Account.Any(a => a.wkey == wkey.wkey && a.sid == sid))
            {
                _Sid = sid;
                // Taking the lowest organ id keeps the default organ fixed for an account. It is
                // "" when the account has no OrganRole rows.
                _OrganId = db.OrganRole.Where(a => a.wkey == wkey.wkey && a.sid == sid).OrderBy(a => a.organ).Select(a => a.organ).FirstOrDefault() ?? "";
            }
            else if (!((ControllerActionDescriptor)filterContext.ActionDescriptor).MethodInfo.IsDefined(typeof(AllowAnonymousAttribute)))
            {
                // Only the action method itself is checked for AllowAnonymous, so a class-level
                // attribute exempts nothing here.
                filterContext.Result = Redirect("/login");
                return;
            }
            // Both early returns skip the base filter; only the accepted or anonymous path reaches
            // it.
            base.OnActionExecuting(filterContext);
        }
        /// <summary>
        /// 当前登录账号是否具备指定权限
        /// </summary>
        protected bool Right(string code)
        {
            return Models.Permission.ForSystem(wkey.wkey, _Sid, code, db);
        }
        /// <summary>
        /// 无权限时的提示
        /// </summary>
        protected IActionResult NoRight()
        {
            errorMsg = "您没有访问此功能的权限";
            return ErrorPage();
        }
    }
}
