/*
 * Answers an anonymous request for a text file by looking up the current tenant's setting whose
 * key is the requested name plus ".txt", and returning that setting's value as plain text.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebSite.Controllers
{
    /// <summary>
    /// 域名校验文件
    /// </summary>
    public class installController : BaseController
    {
        /// <summary>
        /// 以纯文本输出键名为完整文件名（如MP_verify_abc.txt）的系统参数
        /// </summary>
        [AllowAnonymous]
        public IActionResult verify(string filename)
        {
            var value = db.Setting.Where(a => a.wkey == wkey.wkey && a.key == filename + ".txt").Select(a => a.value).FirstOrDefault();
            // A missing row and a stored empty value both give 404.
            if (string.IsNullOrEmpty(value))
            {
                return NotFound();
            }
            return Content(value, "text/plain");
        }
    }
}
