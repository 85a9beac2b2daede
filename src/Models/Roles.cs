/*
 * Stores roles keyed by application code (wkey) and role code, each with a type, a display name
 * and permission text. Add creates a role only if no row with the same wkey and code exists, and
 * GetName looks up a role's name by that same pair. Both methods take an optional MyContext.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Wlniao;

namespace Models
{
    /// <summary>
    /// 角色，角色拥有的权限
    /// </summary>
    public class Roles
    {
        #region 数据库字段部分
        /// <summary>
        /// 编号
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 应用编码
        /// </summary>
        [Required]
        [StringLength(15)]
        public string wkey { get; set; }
        /// <summary>
        /// 类型,1为可配置授权,11为redis等运维角色
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 编码
        /// </summary>
        [Required]
        [StringLength(30)]
        public string code { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        [Required]
        [StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 权限
        /// </summary>
        [Required]
        [StringLength(4000)]
        public string permission { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
        #endregion
        #region database methon 数据库操作方法区
        /// <summary>
        /// Works as get-or-create on (wkey, code). If a matching role already exists, it is
        /// returned unchanged, and the name, type and permission passed in are ignored.
        /// </summary>
        internal static string Add(string wkey, string code, string name, int type, string permission, MyContext db = null)
        {
            var isSubmit = false;
            // Only a context created here is saved. When the caller passes db, the caller must
            // call SaveChanges, or the returned id points at a row that was never stored.
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            var info = db.Roles.Where(a => a.wkey == wkey && a.code == code).FirstOrDefault();
            if (info == null)
            {
                info = new Roles
                {
                    id = MyContext.NewId(),
                    wkey = wkey,
                    code = code,
                    name = name,
                    type = type,
                    create = DateTools.GetUnix()
                };
                info.permission = permission;
                db.Add(info);
            }
            if (isSubmit)
            {
                db.SaveChanges();
            }
            // Returns the id of either the existing role or the newly created one.
            return info.id;
        }
        #endregion
        /// <summary>
        /// 根据权限代码获得权限名称
        /// </summary>
        public static string GetName(string wkey,string code, MyContext db)
        {
            if (db == null)
            {
                db = new MyContext();
            }
            var role = db.Roles.Where(a => a.wkey == wkey && a.code == code).FirstOrDefault();
            if(role != null)
            {
                return role.name;
            }
            // An unknown wkey/code pair yields an empty string rather than null.
            return "";
        }
    }
}
