/*
 * Returns a token as JSON for a wkey taken from the request or, failing that, looked up by host.
 * Success requires a host and an Account row with that wkey; the token comes from
 * Models.Setting.Get under the name "Token".
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao.XServer;

namespace WebSite.Controllers
{
    /// <summary>
    /// 系统授权控制器
    /// </summary>
    public class xserverController : XController
    {
        protected Models.MyContext db = new Models.MyContext();

        public IActionResult token()
        {
            string wkey = GetRequest("wkey", "");
            string host = GetRequest("host", "");
            // A wkey given in the request is used as is; the host lookup applies only when none is
            // given, and its result is taken only if numeric.
            if (string.IsNullOrEmpty(wkey) && !string.IsNullOrEmpty(host))
            {
                var okey = Wlniao.i.wKey.Get(host);
                if (okey != null && Wlniao.Text.StringUtil.IsNumber(okey.wkey))
                {
                    wkey = okey.wkey;
                }
            }
            // Host is required even when a wkey was supplied.
            if (string.IsNullOrEmpty(host))
            {
                _rlt.message = "host missing";
            }
            else if (db.Account.Where(a => a.wkey == wkey).Count() > 0)
            {
                _rlt.success = true;
                _rlt.message = "success";
                // The result of CreateRndStrE(32) is passed to Setting.Get along with the wkey,
                // the "Token" name and the context.
                _rlt.data = Models.Setting.Get(wkey, "Token", Wlniao.Text.StringUtil.CreateRndStrE(32),db);
            }
            else
            {
                _rlt.message = "host error";
            }
            return Json(_rlt);
        }
    }
}
