// Stand-in for the maker's Wlniao library (not served): the MVC controller bases that this
// project's controllers extend, written from their callers alone.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Wlniao
{
    public class XCoreController : Controller
    {
        /// <summary>An action that leaves errorMsg set answers with an error page showing it.</summary>
        protected string errorMsg = "";
        protected string errorTitle = "错误提示";
        protected string errorIcon = "/error.png";
        /// <summary>The request's "do", else the route's "op".</summary>
        protected string method
        {
            get
            {
                var value = GetRequestNoSecurity("do", "");
                return value.Length > 0 ? value : RouteData.Values["op"]?.ToString() ?? "";
            }
        }
        protected string UserAgent { get { return Request.Headers.UserAgent.ToString(); } }
        /// <summary>The raw value from the query, else the form.</summary>
        protected string GetRequestNoSecurity(string key, string defaultValue = "")
        {
            string value = Request.Query[key];
            if (value == null && Request.HasFormContentType)
            {
                value = Request.Form[key];
            }
            return value ?? defaultValue;
        }
        /// <summary>The value with markup characters escaped.</summary>
        protected string GetRequest(string key, string defaultValue = "")
        {
            return GetRequestNoSecurity(key, defaultValue).Trim().Replace("<", "&lt;").Replace(">", "&gt;");
        }
        protected int GetRequestInt(string key)
        {
            return Convert.ToInt(GetRequest(key));
        }
        protected string GetCookies(string key)
        {
            return Request.Cookies[key] ?? "";
        }
        protected ContentResult ErrorPage()
        {
            return new ContentResult
            {
                Content = "<html><head><title>" + errorTitle + "</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"" + errorIcon + "\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;padding:1rem;\">" + errorMsg + "</div></body></html>",
                ContentType = "text/html;charset=utf-8"
            };
        }
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (!string.IsNullOrEmpty(errorMsg))
            {
                context.Result = ErrorPage();
            }
            base.OnActionExecuted(context);
        }
    }
}
namespace Wlniao.XServer
{
    public class XController : XCoreController
    {
        protected ApiResult<string> _rlt = new ApiResult<string>();
    }
}
