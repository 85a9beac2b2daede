/*
 * Defines the OrganRole and Permission entities, and static checks that decide whether an account
 * holds a permission code. OrganRole links an account to a role within an organ, and Permission
 * holds per-account permission rows. ForMenu and ForSystem first look for a direct Permission row,
 * whose state decides alone when one is found. Otherwise they fall back to the role codes gathered
 * from the account's Account.role and its OrganRole rows, expanded through the Roles table's
 * comma-separated permission lists. Most matching is by prefix, so a granted code counts when it
 * starts with the requested one. A caller can pass a MyContext to share; otherwise each check
 * opens its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Wlniao;
using Wlniao.Text;

namespace Models
{
    /// <summary>
    /// 用户拥有的角色
    /// </summary>
    public class OrganRole
    {
        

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
        /// 级别编号
        /// </summary>
        [Required]
        [StringLength(30)]
        public string organ { get; set; }
        /// <summary>
        /// 会员编码
        /// </summary>
        [Required]
        [StringLength(100)]
        public string sid { get; set; }
        /// <summary>
        /// 角色编码
        /// </summary>
        [Required]
        [StringLength(50)]
        public string role { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
    }
    /// <summary>
    /// 用户拥有的权限
    /// </summary>
    public class Permission
    {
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
        /// 会员编码
        /// </summary>
        [Required]
        [StringLength(50)]
        public string sid { get; set; }
        /// <summary>
        /// 权限编码
        /// </summary>
        [Required]
        [StringLength(50)]
        public string code { get; set; }
        /// <summary>
        /// 级别编码
        /// </summary>
        [Required]
        [StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 状态 大于0为有权限 0-无权限 1-有权限
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 返回菜单权限是否可用并用于权限验证
        /// </summary>
        public static bool ForMenu(string wkey, string sid, string code, string[] codes, MyContext db = null)
        {
            // A null or empty wkey or sid skips every lookup and yields false.
            if (StringExtend.IsNotNullAndEmpty(wkey) && StringExtend.IsNotNullAndEmpty(sid))
            {
                // A context is opened only when the caller gives none; passing one lets several
                // checks share it.
                if (db == null)
                {
                    db = new MyContext();
                }
                Permission permission = null;
                // A code with no comma is a single request, while a comma-separated code is a list
                // where any item suffices; the row's code must start with the requested one, so
                // "sys" finds a row "sys.user".
                if (code.IndexOf(',') < 0)
                {
                    permission = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && a.code.StartsWith(code)).FirstOrDefault();
                }
                else
                {
                    //如果有多个权限，则任一权限合法则返回成功
                    var codes2 = code.SplitBy(",");
                    // The loop stops at the first item whose row has state above zero; if none
                    // does, permission keeps the result for the last item, which may be null or a
                    // row with state 0.
                    foreach (var item in codes2)
                    {
                        permission = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && a.code.StartsWith(item)).FirstOrDefault();
                        if (permission != null && permission.state > 0)
                        {
                            break;
                        }
                    }
                }
                // A row found here decides alone, so a row with state 0 returns false without
                // consulting roles.
                if (permission == null)
                {
                    // codes lets the caller supply granted codes it already knows, and an empty
                    // array makes the method gather them from the account's roles; it must not be
                    // null, since its Length is read.
                    if (codes.Length == 0)
                    {
                        // The account's own role from Account joins the roles from its OrganRole
                        // rows, across every organ.
                        var role = db.Account.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.role).FirstOrDefault();
                        var roles = db.OrganRole.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.role).ToList();
                        if (!string.IsNullOrEmpty(role))
                        {
                            roles.Add(role);
                        }
                        if (roles.Count() > 0)
                        {
                            // Each role's permission is a comma-separated list; the lists are
                            // joined, split on commas and deduplicated into one array of granted
                            // codes.
                            codes = StringUtil.Join(db.Roles.Where(a => a.wkey == wkey && roles.Distinct().ToArray().Contains(a.code)).Select(a => a.permission).ToArray()).SplitBy(",").Distinct().ToArray();
                        }
                    }
                    if (codes.Length > 0)
                    {
                        if (code.IndexOf(',') < 0)
                        {
                            // Granted codes match by prefix: a request for "sys" is met by a
                            // granted "sys.user", but a request for "sys.user" is not met by a
                            // granted "sys".
                            if (codes.Where(a => a.StartsWith(code)).Count() > 0)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            //如果有多个权限，则任一权限合法则返回成功
                            var codes2 = code.SplitBy(",");
                            foreach (var item in codes2)
                            {
                                if (codes.Where(a => a.StartsWith(item)).Count() > 0)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    return permission.state > 0;
                }
            }
            // Reached when wkey or sid is missing, or when no row exists and no granted code
            // matches.
            return false;
        }
        /// <summary>
        /// 返回系统权限是否可用并用于权限验证
        /// </summary>
        public static bool ForSystem(string wkey, string sid, string code, MyContext db = null)
        {
            if (StringExtend.IsNotNullAndEmpty(wkey) && StringExtend.IsNotNullAndEmpty(sid))
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                Permission permission = null;
                if (code.IndexOf(',') < 0)
                {
                    // A row with an organ must equal the code exactly, while a row with an empty
                    // organ may also match by prefix, so organ-specific rows never grant here by
                    // prefix.
                    permission = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && (a.code == code || (a.code.StartsWith(code) && string.IsNullOrEmpty(a.organ)))).FirstOrDefault();
                }
                else
                {
                    //如果有多个权限，则任一权限合法则返回成功
                    var codes2 = code.SplitBy(",");
                    foreach (var item in codes2)
                    {
                        permission = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && (a.code == item || (a.code.StartsWith(item) && string.IsNullOrEmpty(a.organ)))).FirstOrDefault();
                        if (permission != null && permission.state > 0)
                        {
                            break;
                        }
                    }
                }
                if (permission == null)
                {
                    // Unlike ForMenu, role codes are always collected here, because there is no
                    // caller-supplied list.
                    var role = db.Account.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.role).FirstOrDefault();
                    var roles = db.OrganRole.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.role).ToList();
                    if (!string.IsNullOrEmpty(role))
                    {
                        roles.Add(role);
                    }
                    if (roles.Count() > 0)
                    {
                        var codes = StringUtil.Join(db.Roles.Where(a => a.wkey == wkey && roles.Distinct().ToArray().Contains(a.code)).Select(a => a.permission).ToArray()).SplitBy(",").Distinct().ToArray();
                        if (codes.Length > 0)
                        {
                            if (code.IndexOf(',') < 0)
                            {
                                if (codes.Where(a => a.StartsWith(code)).Count() > 0)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                //如果有多个权限，则任一权限合法则返回成功
                                var codes2 = code.SplitBy(",");
                                foreach (var item in codes2)
                                {
                                    if (codes.Where(a => a.StartsWith(item)).Count() > 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    // As a last resort, the account named by the SuperId setting passes any code
                    // for which it has no Permission row; Setting.Get may write a default row into
                    // db and save it.
                    if (sid == Setting.Get(wkey, "SuperId", "", db))
                    {
                        return true;
                    }
                }
                else
                {
                    // A row with state 0 denies even the SuperId account, because this branch
                    // returns before that check.
                    return permission.state > 0;
                }
            }
            return false;
        }
        /// <summary>
        /// 返回非全局权限="*"是否可用并用于验证当前账户是否具备上级用户的某项权限
        /// </summary>
        /// <param name="wkey">应用号</param>
        /// <param name="sid">账户编号</param>
        /// <param name="organ">等级编码</param>
        /// <param name="db">数据上下文[可选]</param>
        /// <returns></returns>
        public static bool ForOrgan(string wkey, string sid, string organ, MyContext db = null)
        {
            // Returns true when the account holds any role or any granted permission inside the
            // given organ, whatever the code; organ is compared exactly.
            if (StringExtend.IsNotNullAndEmpty(wkey) && StringExtend.IsNotNullAndEmpty(sid))
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // Any OrganRole row in this organ with a non-empty role is enough.
                if (!string.IsNullOrEmpty(db.OrganRole.Where(a => a.wkey == wkey && a.sid == sid && a.organ == organ).Select(a => a.role).FirstOrDefault()))
                {
                    //OrganRole具备组织角色则表示直接拥有该组织角色
                    return true;
                }
                // Failing that, any Permission row in this organ with state above zero and a
                // non-empty code grants access.
                if (!string.IsNullOrEmpty(db.Permission.Where(a => a.wkey == wkey && a.sid == sid && a.organ == organ && a.state > 0).Select(a => a.code).FirstOrDefault()))
                {
                    //Permission具备授权权限则表示直接拥有该组织权限
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 返回非全局权限="*"是否可用并用于验证当前账户是否具备上级用户的某项权限
        /// </summary>
        /// <param name="wkey">应用号</param>
        /// <param name="sid">账户编号</param>
        /// <param name="organ">等级编码</param>
        /// <param name="db">数据上下文[可选]</param>
        /// <returns></returns>
        public static bool ForOrgan(string wkey, string sid, string organ, string code, MyContext db = null)
        {
            if (StringExtend.IsNotNullAndEmpty(wkey) && StringExtend.IsNotNullAndEmpty(sid))
            {
                if (db == null)
                {
                    db = new MyContext();
                }
                // A null or empty organ, "organs" or "empty" means no specific organ, so every
                // code the account holds anywhere is pooled and matched.
                if (string.IsNullOrEmpty(organ) || organ == "organs" || organ == "empty")
                {
                    //用于用户查看自己所有有权限的编码
                    var all = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && a.state == 1).Select(a => a.code).ToList();
                    // Direct rows count here only with state exactly 1, not any positive state as
                    // elsewhere; roles come from all OrganRole rows regardless of organ, plus
                    // Account.role.
                    var all_roles = db.OrganRole.Where(a => a.wkey == wkey && a.sid == sid && !string.IsNullOrEmpty(a.role)).Select(a => a.role).ToList();
                    var role = db.Account.Where(a => a.wkey == wkey && a.sid == sid).Select(a => a.role).FirstOrDefault();
                    if (!string.IsNullOrEmpty(role))
                    {
                        all_roles.Add(role);
                    }
                    var roles = all_roles.Distinct().ToArray();
                    // Roles with an empty permission list are dropped, and each remaining list is
                    // split on commas into the pool.
                    var _codes = db.Roles.Where(a => a.wkey == wkey && roles.Contains(a.code) && !string.IsNullOrEmpty(a.permission)).Select(a => a.permission).ToList();
                    foreach (var item in _codes)
                    {
                        all.AddRange(item.SplitBy(","));
                    }
                    // The pool is matched by prefix, so code "sys" is met by a pooled "sys.user";
                    // an empty code matches as soon as the pool has any entry.
                    if (all.Where(a => a.StartsWith(code)).Count() > 0)
                    {
                        return true;
                    }
                }
                else
                {
                    // Within a named organ, a row with exactly this code decides alone by its
                    // state.
                    var permission = db.Permission.Where(a => a.wkey == wkey && a.sid == sid && a.organ == organ && a.code == code).FirstOrDefault();
                    if (permission != null)
                    {
                        return permission.state > 0;
                    }
                    // Without such a row, only the first role found for this organ is consulted,
                    // and its permission list is prefix-matched against code.
                    var role = db.OrganRole.Where(a => a.wkey == wkey && a.sid == sid && a.organ == organ).Select(a => a.role).FirstOrDefault();
                    if (!string.IsNullOrEmpty(role))
                    {
                        var _codes = db.Roles.Where(a => a.wkey == wkey && a.code == role).Select(a => a.permission).FirstOrDefault();
                        if (!string.IsNullOrEmpty(_codes))
                        {
                            if (_codes.SplitBy(",").Where(a => a.StartsWith(code)).Count() > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            // Returns false when wkey or sid is missing, or when nothing matched.
            return false;
        }
    }
}
