/*
 * Serves the administration pages and their JSON endpoints for users, organs, accounts,
 * per-account permissions, roles, authority points, registered apps, labels, enums and settings.
 * Each action usually checks a right code through Right and then branches on the inherited method
 * value. List, pager and get branches return JSON; set, del, change and toggle branches modify
 * tracked entities on db and commit with a single SaveChanges call; any other value renders the
 * view, often after filling ViewBag with display labels. Almost every query is filtered by
 * wkey.wkey, so rows belonging to other wkey values are never read or changed. A role's permission
 * codes are kept as one comma-wrapped string such as ",A,B,". The role branches edit that string.
 * The permission branches read it as a default and let Permission rows override it for each
 * account and organ.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.OpenApi;
using Wlniao.Data;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections;
using Models;

namespace WebSite.Controllers {
    public class systemController : BaseController {
        #region USER(业务用户)
        /// <summary>
        /// 业务用户管理
        /// </summary>
        /// <returns></returns>
        public IActionResult user() {
            // The Biz_User right gates both the JSON list and the page. Without it the caller gets
            // NoRight's result.
            if (Right("Biz_User")) {
                if (method == "list") {
                    // Paging, key search and ordering are all handled inside User.GetPager. The
                    // page, rows, key, orderby and ascdesc values are passed through exactly as
                    // read from the request.
                    Pager<Models.User> mPager = Models.User.GetPager(db, GetRequestInt("page"), GetRequestInt("rows"), wkey.wkey, GetRequest("key", ""), GetRequest("orderby", ""), GetRequest("ascdesc", ""));
                    List<object> mList = new List<object>();
                    foreach (Models.User mod in mPager.rows) {
                        // The organ code is turned into a display name for each row separately, so
                        // there is one lookup per user on the page. Timestamps of 0 mean unset and
                        // become empty strings instead of being formatted as the Unix epoch.
                        mList.Add(new { mod.sid, mod.avatar, mod.mobile, mod.name, organ = Models.Organ.GetName(mod.wkey, mod.organ, db), mod.remark, mod.wxopenid, create = mod.create == 0 ? "" : Wlniao.DateTools.FormatUnix(mod.create, "yyyy-MM-dd HH:mm:ss"), loginlast = mod.loginlast == 0 ? "" : Wlniao.DateTools.FormatUnix(mod.loginlast, "yyyy-MM-dd HH:mm:ss") });
                    }
                    // Format rewraps the projected rows with the total, index and size of the
                    // original pager, so the client gets the same paging data with the reshaped
                    // rows.
                    return Json(Pager<object>.Format(mList, mPager.total, mPager.index, mPager.size));
                }
                // Any method value other than "list", including none, renders the page.
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region ORGANZATION(机构管理)
        /// <summary>
        /// 机构管理
        /// </summary>
        /// <returns></returns>
        public IActionResult organs() {
            // parent is read before the rights check and defaults to wkey.wkey, so top-level
            // organs are the children of the wkey value itself. Organ ids are prefix strings: a
            // child's id starts with its parent's id and is exactly OrganChildLength(parent)
            // characters long.
            var parent = GetRequestNoSecurity("parent", "");
            if (string.IsNullOrEmpty(parent)) {
                parent = wkey.wkey;
            }
            if (Right("System_Organ")) {
                // Id is shared by the set, del and get branches below.
                var Id = GetRequest("id", "");
                if (method == "set") {//基础属性
                    var name = GetRequest("name", "");
                    var type = GetRequest("type", "");
                    // Only the text "true", in any letter case, enables the organ. Anything else,
                    // including an empty value, stores state 0.
                    var state = GetRequest("state", "").ToLower() == "true" ? 1 : 0;
                    if (string.IsNullOrEmpty(name)) {
                        return Json(new { message = Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "简称不能为空，请填写" });
                    }
                    // organs starts as the number of enabled organs and is adjusted below to the
                    // count this save would produce, for the authorised-quantity check.
                    var organs = db.Organ.Where(a => a.wkey == wkey.wkey && a.state == 1).Count();
                    // An empty Id means create. A non-empty Id that matches nothing is rejected
                    // just below, so a new organ is never created by mistake.
                    Models.Organ mod = string.IsNullOrEmpty(Id) ? null : db.Organ.Where(a => a.wkey == wkey.wkey && a.id == Id).FirstOrDefault();
                    if (mod == null) {
                        if (string.IsNullOrEmpty(Id)) {
                            mod = new Models.Organ { wkey = wkey.wkey };
                        }
                        else {
                            return Json(new { message = "提交失败，要编辑的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "无效" });
                        }
                        // Every new organ adds one to the count.
                        organs++;
                    }
                    else {
                        // An existing organ adds to the count only when it goes from disabled to
                        // enabled. Disabling an organ leaves the count as it is.
                        if (mod.state == 0 && state == 1) {
                            organs++;
                        }
                    }
                    mod.name = name;
                    mod.type = type;
                    mod.state = state;
                    mod.fullname = GetRequest("fullname", "");
                    mod.sort = GetRequestInt("sort");
                    // Only a new organ has an empty id, so ids are generated only on creation.
                    // Editing never changes an organ's id or its place under its parent.
                    if (string.IsNullOrEmpty(mod.id)) {
                        // Looks for the highest existing sibling: ids that start with parent and
                        // have exactly the child length, sorted in descending string order.
                        // Siblings share one zero-padded length, so string order matches numeric
                        // order. For example, under parent "001" with children "001001" and
                        // "001002", the result is "001002".
                        var code = db.Organ.Where(a => a.wkey == wkey.wkey && a.id.StartsWith(parent) && a.id.Length == Utility.OrganChildLength(parent)).OrderByDescending(a => a.id).Select(a => a.id).FirstOrDefault();
                        if (string.IsNullOrEmpty(code)) {
                            // The first child under a parent appends "001" to the parent's id, so
                            // parent "001" gives "001001".
                            mod.id = parent + "001";
                        }
                        else {
                            // Increments the highest existing sibling id numerically, then
                            // left-pads back to the child-id length, so "001002" becomes "001003".
                            // Parsing as a BigInteger, which holds the id column's 50 digits, drops any
                            // leading zeros, and the pad restores them.
                            mod.id = (System.Numerics.BigInteger.Parse(code) + 1).ToString().PadLeft(Utility.OrganChildLength(parent), '0');
                        }
                        // New organs are added and existing ones updated, but nothing is written
                        // until SaveChanges below.
                        db.Organ.Add(mod);
                    }
                    else {
                        db.Organ.Update(mod);
                    }
                    // The limit check runs after Add or Update but before SaveChanges, so a
                    // refused change is tracked and never committed. A wkey.organ value of 0 or
                    // less means no limit. For example, with a limit of 5 and 5 enabled organs,
                    // creating a sixth makes organs 6, which is more than 5, and the save is
                    // refused.
                    if (wkey.organ > 0 && organs > wkey.organ) {
                        return Json(new { message = "提交失败，您启用的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "数量已达到授权上限" });
                    }
                    else if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "信息已保存" });
                    }
                    else {
                        return Json(new { message = "提交失败，您的操作未保存" });
                    }
                }
                else if (method == "pager") {
                    var key = GetRequest("key", "");
                    // page and rows are taken as the paging request. The Skip below uses (index -
                    // 1) * size, so index is 1-based: index 3 with a size of 20 skips 40 organs.
                    Pager<object> pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                    try {
                        // Lists only the direct children of parent: ids with the same prefix and
                        // exactly the child length. Deeper descendants are excluded.
                        Expression<Func<Models.Organ, bool>> exp = c => c.wkey == wkey.wkey && c.id.StartsWith(parent) && c.id.Length == Utility.OrganChildLength(parent);
                        if (!string.IsNullOrEmpty(key)) {
                            // exp.And joins the two conditions into one predicate. The key search
                            // is a substring match on the organ name only.
                            exp = exp.And(c => c.name.Contains(key));
                        }
                        // total counts the whole filtered set before paging, so the client can
                        // work out the number of pages.
                        pager.total = db.Organ.Where(exp).Count();
                        pager.rows = new List<object>();
                        foreach (var mod in db.Organ.Where(exp).OrderByDescending(c => c.sort).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList()) {
                            // The stored type code is converted to its enum display name. The
                            // state is sent as text.
                            pager.rows.Add(new { mod.id, mod.name, mod.fullname, type = Models.Enum.GetName(wkey.wkey, mod.type, db), mod.sort, state = mod.state.ToString() });
                        }
                    }
                    catch (Exception ex) {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                    return Json(pager);
                }
                else if (method == "del") {
                    // Besides matching the id, deletion requires the id to start with _OrganId,
                    // which limits deletion to organs under the caller's own organ prefix. Only
                    // this one row is removed.
                    var mod = db.Organ.Where(a => a.wkey == wkey.wkey && a.id == Id && a.id.StartsWith(_OrganId)).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要删除的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "无效" });
                    }
                    db.Organ.Remove(mod);
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "已删除" });
                    }
                    else {
                        return Json(new { message = "提交失败，" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) + "未删除" });
                    }
                }
                else if (method == "get") {
                    // get looks up the organ by Id within the current wkey only.
                    var mod = db.Organ.Where(a => a.wkey == wkey.wkey && a.id == Id).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "未找到要编辑的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) });
                    }
                    var result = new ApiResult<object> { success = true, message = "success" };
                    // fullname is sent as empty when it equals the short name, so the edit form
                    // shows the field blank in that case.
                    result.data = new { mod.id, mod.name, fullname = mod.name == mod.fullname ? "" : mod.fullname, mod.type, mod.sort, state = mod.state.ToString() };
                    return Json(result);
                }
                else {
                    // The default branch gives the view the OrganType enum entries as a JSON
                    // key/label list and the configurable display label for organs.
                    List<object> types = new List<object>();
                    foreach (var m in Models.Enum.GetList(wkey.wkey, "OrganType", db)) {
                        types.Add(new { key = m.key, label = m.label });
                    }
                    ViewBag.OrganType = JsonConvert.SerializeObject(types);
                    ViewBag.LabelOrgan = Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                    return View();
                }
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region ACCOUNT(帐号管理)
        /// <summary>
        /// 用户管理
        /// </summary>
        /// <returns></returns>
        public IActionResult account() {
            // The roles branch is answered before the rights check, so any caller of this action
            // can read the list of type 0 roles. Type 0 roles are assigned directly to accounts;
            // type 1 roles are assigned for each organ through OrganRole, as the permission action
            // shows.
            if (method == "roles") {
                var roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.type == 0).OrderByDescending(a => a.type).Select(a => new { label = a.name, value = a.code }).ToList();
                return Json(roles);
            }
            else if (Right("System_Account")) {
                if (method == "set") {
                    var sid = GetRequestNoSecurity("sid", "");
                    var account = GetRequest("account", "");
                    var name = GetRequest("name", "");
                    var role = GetRequest("role", "");
                    // As with organs, only a case-insensitive "true" enables the account.
                    var state = GetRequest("state", "").ToLower() == "true" ? 1 : 0;
                    if (string.IsNullOrEmpty(account)) {
                        return Json(new { message = "登录账号必须填写" });
                    }
                    if (string.IsNullOrEmpty(name)) {
                        return Json(new { message = "用户姓名必须填写" });
                    }
                    if (string.IsNullOrEmpty(role)) {
                        return Json(new { message = "用户所属角色必须选择" });
                    }
                    // The logged-in user (_Sid) and the account stored under the SuperId setting
                    // can be edited but never disabled.
                    if (sid == _Sid && state < 1) {
                        return Json(new { message = "禁止停用当前登录的用户" });
                    }
                    if (sid == Models.Setting.Get(wkey.wkey, "SuperId") && state < 1) {
                        return Json(new { message = "禁止停用系统管理员用户" });
                    }
                    // users counts every account of this wkey, enabled or not, and grows by one
                    // only when a new account is being created.
                    var users = db.Account.Where(a => a.wkey == wkey.wkey).Count();
                    Models.Account mod = string.IsNullOrEmpty(sid) ? null : db.Account.Where(a => a.wkey == wkey.wkey && a.sid == sid).FirstOrDefault();
                    if (mod == null && string.IsNullOrEmpty(sid)) {
                        // A new account's sid is derived from the login name through Sid.Get, and
                        // its create time is stamped in Unix seconds. Its id stays empty until
                        // later, which is how the code below tells a new account from an existing
                        // one.
                        mod = new Models.Account { wkey = wkey.wkey, sid = Sid.Get(account), create = DateTools.GetUnix() };
                        users++;
                    }
                    else if (mod == null) {
                        return Json(new { message = "用户账号无效或已删除" });
                    }
                    // Login names are unique within a wkey. A match is accepted only when it is
                    // the same row being edited. For a new account, mod.id is empty, so any
                    // existing match is a conflict.
                    var thesame = db.Account.Where(a => a.wkey == wkey.wkey && a.account == account).FirstOrDefault();
                    if (thesame != null) {
                        if (mod.id != thesame.id || mod.sid != thesame.sid) {
                            return Json(new { message = "登录账号“" + account + "”已存在" });
                        }
                    }
                    // A wkey.user value of 0 or less means no limit. The count already includes a
                    // new account, so with a limit of 10 and 10 existing accounts the 11th is
                    // refused.
                    if (wkey.user > 0 && users > wkey.user) {
                        return Json(new { message = "系统当前共" + wkey.user + "个用户，已超过授权数量，请购买新的授权" });
                    }

                    // The old login name is captured before it is overwritten, so the log text can
                    // show a rename as "old >>> new".
                    var oldaccount = mod.account;
                    mod.name = name;
                    mod.account = account;
                    mod.role = role;
                    mod.jobnumber = GetRequest("jobnumber", "");
                    mod.position = GetRequest("position", "");
                    mod.tel = GetRequest("tel", "");
                    mod.email = GetRequest("email", "");
                    mod.orgemail = GetRequest("orgemail", "");
                    mod.state = state;
                    if (string.IsNullOrEmpty(mod.id)) {
                        // MyContext.NewId assigns the key just before the account is added, which
                        // marks it as existing for any later comparison.
                        mod.id = MyContext.NewId();
                        db.Account.Add(mod);
                    }
                    else {
                        db.Account.Update(mod);
                    }
                    // Both paths log under the "Update" action, for new and existing accounts
                    // alike. Only the description text differs, depending on whether the login
                    // name changed.
                    if (oldaccount == mod.account) {
                        Logs.Add(wkey.wkey, _Sid, _OrganId, "User", "Update", mod.sid, "编辑用户【" + oldaccount + "】", ClientIP, db);
                    }
                    else {
                        Logs.Add(wkey.wkey, _Sid, _OrganId, "User", "Update", mod.sid, "编辑用户【" + oldaccount + " >>> " + mod.account + "】", ClientIP, db);
                    }
                    if (db.SaveChanges() > 0) {
                        // The sid is returned as data so the client can refer to a newly created
                        // account.
                        return Json(new { result = true, message = "用户保存成功", data = mod.sid });
                    }
                    else {
                        return Json(new { message = "用户保存失败" });
                    }
                }
                else if (method == "del") {
                    // ApiResult starts with success unset. Only a committed delete sets it to
                    // true; every other path sends back just a message.
                    var result = new ApiResult<string>();
                    var sid = GetRequestNoSecurity("sid", "");
                    // Refusals are checked in this order: no sid, the logged-in user, then the
                    // SuperId account.
                    if (sid.IsNullOrEmpty()) {
                        result.message = "请先选择要删除的用户";
                    }
                    else if (sid == _Sid) {
                        result.message = "不能删除当前登录的用户";
                    }
                    else if (sid == Models.Setting.Get(wkey.wkey, "SuperId")) {
                        result.message = "不能删除系统管理员用户";
                    }
                    else {
                        try {
                            // SingleOrDefault throws if more than one account shares the sid. The
                            // catch below turns that into the returned message.
                            var user = db.Account.Where(a => a.wkey == wkey.wkey && a.sid == sid).SingleOrDefault();
                            if (user == null) {
                                result.message = "sid无效";
                            }
                            else {
                                // The log entry is added before the account is removed, so it can
                                // still record the account's login name.
                                Models.Logs.Add(wkey.wkey, _Sid, _OrganId, "User", "Delete", user.sid, user == null ? "删除无效用户" : "删除用户【" + user.account + "】", ClientIP, db);
                                db.Account.Remove(user);
                                if (db.SaveChanges() > 0) {
                                    result.success = true;
                                    result.message = "删除成功";
                                }
                                else {
                                    result.message = "删除失败";
                                }
                            }
                        }
                        catch (Exception ex) {
                            Loger.Error(ex.Message);
                            result.message = ex.Message;
                        }
                    }
                    return Json(result);
                }
                else if (method == "get") {
                    var sid = GetRequestNoSecurity("sid", "");
                    // Returns the fields of the edit form. The create time is formatted as a
                    // Chinese-style date.
                    var mod = db.Account.Where(a => a.wkey == wkey.wkey && a.sid == sid).SingleOrDefault();
                    if (mod == null) {
                        return Json(new { message = "未找到要编辑的记录" });
                    }
                    var result = new ApiResult<object> { success = true, message = "success" };
                    result.data = new { mod.sid, mod.account, mod.jobnumber, mod.role, mod.position, mod.tel, mod.name, mod.email, mod.orgemail, state = mod.state.ToString(), create = mod.create == 0 ? "" : Wlniao.DateTools.FormatUnix(mod.create, "yyyy年MM月dd日 HH:mm") };
                    return Json(result);
                }
                else if (method == "list") {
                    Pager<Models.Account> mPager = Models.Account.GetPager(db, GetRequestInt("page"), GetRequestInt("rows"), wkey.wkey, GetRequest("key", ""), GetRequest("orderby", ""), GetRequest("ascdesc", ""));
                    List<object> mList = new List<object>();
                    foreach (Models.Account mod in mPager.rows) {
                        // Each row looks up its role name with a separate query, and an empty role
                        // shows "-". Create values of 0, or greater than 250000000000, are shown
                        // as "-" instead of being formatted.
                        mList.Add(new { mod.sid, mod.account, mod.name, role = string.IsNullOrEmpty(mod.role) ? "-" : db.Roles.Where(a => a.wkey == wkey.wkey && a.code == mod.role).Select(a => a.name).FirstOrDefault(), mod.email, mod.jobnumber, mod.position, state = mod.state.ToString(), create = (mod.create == 0 || mod.create > 250000000000) ? "-" : Wlniao.DateTools.FormatUnix(mod.create, "yyyy-MM-dd HH:mm") });
                    }
                    return Json(Pager<object>.Format(mList, mPager.total, mPager.index, mPager.size));
                }
                else {
                    // A negative wkey.user displays "不限制"; otherwise the number is shown with the
                    // "账号" suffix. DefaultPwd and OrgDomain fall back to "111111" and "domain.com"
                    // when they are not set.
                    ViewBag.wKeyUser = wkey.user < 0 ? "不限制" : wkey.user + "账号";
                    ViewBag.DefaultPwd = Models.Setting.Get(wkey.wkey, "DefaultPwd", "111111", db);
                    ViewBag.OrgDomain = Models.Setting.Get(wkey.wkey, "OrgDomain", "domain.com", db);
                    ViewBag.LabelApp = Models.Label.GetName(wkey.wkey, "app", "应用", db);
                    ViewBag.LabelUser = Models.Label.GetName(wkey.wkey, "user", "用户", db);
                    ViewBag.LabelOrgan = Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                    return View();
                }
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region PERMISSION(权限管理)
        /// <summary>
        /// 权限管理
        /// </summary>
        /// <returns></returns>
        public IActionResult permission() {
            if (method == "roles") {
                // Like account's roles branch, this branch runs before the rights check, but it
                // lists type 1 roles, the kind assigned for each organ through OrganRole.
                var roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.type == 1).OrderByDescending(a => a.type).Select(a => new { label = a.name, value = a.code }).ToList();
                return Json(roles);
            }
            else if (Right("System_Permission")) {
                // Every branch below needs a valid account sid. When none is found, errorMsg is
                // set and the plain view is returned.
                var sid = GetRequest("sid", "");
                var account = string.IsNullOrEmpty(sid) ? null : db.Account.Where(a => a.wkey == wkey.wkey && a.sid == sid).FirstOrDefault();
                if (account == null) {
                    errorMsg = "请先选择一个用户账号";
                }
                else {
                    if (method == "organs") {
                        System.Collections.Generic.List<Hashtable> organs = new System.Collections.Generic.List<Hashtable>();
                        // Loads all of the account's OrganRole rows once, then walks the enabled
                        // organs in descending sort order and matches each organ against those
                        // rows in memory.
                        var roles = db.OrganRole.Where(a => a.wkey == wkey.wkey && a.sid == sid).ToList();
                        foreach (var mod in db.Organ.Where(c => c.wkey == wkey.wkey && c.state == 1).OrderByDescending(c => c.sort).ToList()) {
                            var rod = roles.Where(a => a.organ == mod.id).FirstOrDefault();
                            Hashtable organ = new Hashtable();
                            organ.Add("organ", mod.id);
                            organ.Add("name", mod.name);
                            // An organ without an assigned role, or with an empty role, gets role
                            // "", rolename "-", empty true and create "-".
                            organ.Add("role", rod == null || string.IsNullOrEmpty(rod.role) ? "" : rod.role);
                            organ.Add("rolename", rod == null || string.IsNullOrEmpty(rod.role) ? "-" : Models.Roles.GetName(wkey.wkey, rod.role, db));
                            organ.Add("empty", rod == null || string.IsNullOrEmpty(rod.role));
                            organ.Add("create", rod == null || string.IsNullOrEmpty(rod.role) ? "-" : Wlniao.DateTools.FormatUnix(rod.create, "yyyy-MM-dd HH:mm:ss"));
                            organs.Add(organ);
                        }
                        return Json(organs);
                    }
                    else if (method == "change") {
                        // change toggles a single permission code for the account, scoped by
                        // organ. Type 2 appears to mean organ-level authority points, since role's
                        // authority branch forces type 2 for type 1 roles.
                        var code = GetRequest("code", "");
                        var organ = GetRequest("organ", "");
                        var type = GetRequestInt("type");
                        if (string.IsNullOrEmpty(code)) {
                            return Json(new { message = "未指定要操作的权限" });
                        }
                        // When no Permission row exists, the effective state is the role default.
                        // The first toggle creates an explicit row holding the opposite of that
                        // default.
                        var mod = db.Permission.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.code == code && a.organ == organ).FirstOrDefault();
                        if (mod == null) {
                            List<string> permissions = new List<string>();
                            #region 默认角色授权
                            // The default comes from the role the account holds in this organ
                            // through OrganRole when type is 2, and from the account's own role
                            // otherwise. It is computed only when the account has a role; without
                            // one the default grants nothing.
                            if (!string.IsNullOrEmpty(account.role)) {
                                if (type == 2 && string.IsNullOrEmpty(organ)) {
                                    return Json(new { message = "请先选择要授权的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db) });
                                }
                                else if (type == 2) {
                                    var or = db.OrganRole.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.organ == organ).FirstOrDefault();
                                    if (or != null) {
                                        var permission = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == or.role).Select(a => a.permission).FirstOrDefault();
                                        if (!string.IsNullOrEmpty(permission)) {
                                            // SplitBy on the stored ",A,B," string yields the
                                            // codes that are checked with Contains below.
                                            permissions.AddRange(permission.SplitBy(","));
                                        }
                                    }
                                }
                                else {
                                    var permission = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == account.role).Select(a => a.permission).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(permission)) {
                                        permissions.AddRange(permission.SplitBy(","));
                                    }
                                }
                            }
                            #endregion
                            // The new row stores the inverse of the default. If the role grants
                            // code, state is 0 (revoked); otherwise it is 1 (granted). For
                            // example, with role permission ",A,B," and code "B", the default
                            // grants it, so the row is saved with state 0.
                            mod = new Permission {
                                id = MyContext.NewId(),
                                wkey = wkey.wkey,
                                sid = sid,
                                code = code,
                                organ = organ,
                                state = permissions.ToArray().Contains(code) ? 0 : 1
                            };
                            db.Permission.Add(mod);
                        }
                        else {
                            // An existing override simply flips between 0 and 1.
                            if (mod.state == 0) {
                                mod.state = 1;
                            }
                            else {
                                mod.state = 0;
                            }
                            db.Permission.Update(mod);
                        }
                        if (db.SaveChanges() > 0) {
                            return Json(new { result = true, message = "操作成功" });
                        }
                        else {
                            return Json(new { message = "操作失败" });
                        }
                    }
                    else if (method == "remove") {
                        // remove deletes the override row so that the role default applies again.
                        // If no row exists, SaveChanges returns 0 and the call reports failure.
                        var code = GetRequest("code", "");
                        var organ = GetRequest("organ", "");
                        if (string.IsNullOrEmpty(code)) {
                            return Json(new { message = "未指定要操作的权限" });
                        }
                        var mod = db.Permission.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.code == code && a.organ == organ).FirstOrDefault();
                        if (mod != null) {
                            db.Permission.Remove(mod);
                        }
                        if (db.SaveChanges() > 0) {
                            return Json(new { result = true, message = "操作成功" });
                        }
                        else {
                            return Json(new { message = "操作失败" });
                        }
                    }
                    else if (method == "setrole") {
                        var role = GetRequest("role", "");
                        var organ = GetRequest("organ", "");
                        // There is at most one OrganRole row per account and organ. An empty role
                        // deletes it, a missing row is inserted, and otherwise the role is
                        // replaced and create is reset to now.
                        var mod = db.OrganRole.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.organ == organ).FirstOrDefault();
                        if (mod == null) {
                            if (string.IsNullOrEmpty(role)) {
                                return Json(new { message = "未指定要授权的角色" });
                            }
                            mod = new OrganRole {
                                id = MyContext.NewId(),
                                wkey = wkey.wkey,
                                sid = sid,
                                organ = organ,
                                role = role,
                                create = DateTools.GetUnix()
                            };
                            db.OrganRole.Add(mod);
                        }
                        else if (string.IsNullOrEmpty(role)) {
                            db.OrganRole.Remove(mod);
                        }
                        else {
                            mod.role = role;
                            mod.create = Wlniao.DateTools.GetUnix();
                            db.OrganRole.Update(mod);
                        }
                        if (db.SaveChanges() > 0) {
                            return Json(new { result = true, message = "提交成功，操作已保存" });
                        }
                        else {
                            return Json(new { message = "提交失败，操作未保存" });
                        }
                    }
                    else if (method == "authority") {
                        // authority lists the authority points of the requested type, with the
                        // effective state of each for this account in this organ.
                        Pager<object> pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                        var app = GetRequest("app", "");
                        var key = GetRequest("key", "");
                        var organ = GetRequest("organ", "");
                        var type = GetRequestInt("type");
                        List<string> permissions = new List<string>();
                        #region 默认角色授权
                        // Builds the same role default as the change branch, so both branches
                        // agree on what a missing override means.
                        if (!string.IsNullOrEmpty(account.role)) {
                            if (type == 2 && string.IsNullOrEmpty(organ)) {
                                pager.message = "请先选择要授权的" + Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                                return Json(pager);
                            }
                            else if (type == 2) {
                                var or = db.OrganRole.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.organ == organ).FirstOrDefault();
                                if (or != null) {
                                    var permission = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == or.role).Select(a => a.permission).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(permission)) {
                                        permissions.AddRange(permission.SplitBy(","));
                                    }
                                }
                            }
                            else {
                                var permission = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == account.role).Select(a => a.permission).FirstOrDefault();
                                if (!string.IsNullOrEmpty(permission)) {
                                    permissions.AddRange(permission.SplitBy(","));
                                }
                            }
                        }
                        #endregion
                        var apps = db.App.Where(a => a.wkey == wkey.wkey).ToList();
                        // Loads this account's override rows for the organ once. They are matched
                        // by code inside the loop.
                        var permissionList = db.Permission.Where(a => a.wkey == wkey.wkey && a.sid == sid && a.organ == organ).ToList();

                        Expression<Func<Models.Authority, bool>> exp = a => a.wkey == wkey.wkey && a.type == type;
                        if (!string.IsNullOrEmpty(app)) {
                            exp = exp.And(a => a.app == app);
                        }
                        if (!string.IsNullOrEmpty(key)) {
                            exp = exp.And(a => a.code.Contains(key) || a.name.Contains(key));
                        }
                        var curr = permissions.ToArray();
                        foreach (var row in db.Authority.Where(exp).OrderBy(a => a.code).ToList()) {
                            var p = permissionList.Where(a => a.code == row.code).FirstOrDefault();
                            // An empty app or "system" is labelled "系统功能". Other apps use the
                            // registered app name, and "未知" is used when that app is not found.
                            string AppName = string.IsNullOrEmpty(row.app) || row.app == "system" ? "系统功能" : apps.Where(a => a.app == row.app).Select(a => a.name).FirstOrDefault();
                            // authorized is true when no override row exists. state is the role
                            // default without an override, and state > 0 with one. For example, if
                            // the default grants "A" but its override row has state 0, then state
                            // is false.
                            pager.rows.Add(new { row.id, app = string.IsNullOrEmpty(AppName) ? "未知" : AppName, row.type, row.code, row.name, row.description, authorized = p == null, state = p == null ? curr.Contains(row.code) : p.state > 0 });
                        }
                        return Json(pager);
                    }
                    else {
                        ViewBag.LabelApp = Models.Label.GetName(wkey.wkey, "app", "应用", db);
                        ViewBag.LabelOrgan = Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                    }
                }
                // Reached by the default branch and whenever no valid account was selected.
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region SYSTEM(系统管理)

        #region 角色/功能管理
        /// <summary>
        /// 角色/功能管理
        /// </summary>
        /// <returns></returns>
        public IActionResult role() {
            if (Right("System_RoleRight")) {
                if (method == "set") {
                    var code = GetRequest("code", "");
                    var name = GetRequest("name", "");
                    var type = GetRequestInt("type");
                    var editcode = GetRequest("editcode", "");
                    if (string.IsNullOrEmpty(code)) {
                        return Json(new { message = "角色编码必须填写" });
                    }
                    // Role codes must pass IsLetterNumber.
                    if (!StringUtil.IsLetterNumber(code)) {
                        return Json(new { message = "角色编码格式错误" });
                    }
                    if (string.IsNullOrEmpty(name)) {
                        return Json(new { message = "角色名称必须填写" });
                    }
                    // The role is looked up by the submitted code. editcode only signals edit
                    // mode. Because the lookup uses the new code, a code is never renamed: an edit
                    // whose code matches no role is rejected as invalid.
                    Models.Roles mod = string.IsNullOrEmpty(code) ? null : db.Roles.Where(a => a.wkey == wkey.wkey && a.code == code).FirstOrDefault();
                    if (string.IsNullOrEmpty(editcode) && mod != null) {
                        return Json(new { message = "角色编码已存在，请重新填写" });
                    }
                    else if (mod == null && string.IsNullOrEmpty(editcode)) {
                        // A new role starts with an empty permission string. setauthority later
                        // grows it into the ",A,B," form.
                        db.Roles.Add(new Models.Roles {
                            id = Guid.NewGuid().ToString(),
                            wkey = wkey.wkey,
                            code = code,
                            name = name,
                            type = type,
                            permission = "",
                            create = Wlniao.DateTools.GetUnix()
                        });
                    }
                    else {
                        if (mod == null) {
                            return Json(new { message = "所选角色无效或已删除" });
                        }
                        mod.name = name;
                        mod.type = type;
                        db.Roles.Update(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "角色保存成功", data = code });
                    }
                    else {
                        return Json(new { message = "角色保存失败" });
                    }
                }
                else if (method == "del") {
                    var result = new ApiResult<string>();
                    var code = GetRequest("code", "");
                    if (code.IsNullOrEmpty()) {
                        result.message = "请先选择要删除的角色";
                    }
                    else if (code == "Manager" || code == "Member") {
                        result.message = "禁止删除内置的系统角色";
                    }
                    else {
                        try {
                            var roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == code).SingleOrDefault();
                            if (roles == null) {
                                result.message = "所选角色无效";
                            }
                            else if (db.Account.Where(a => a.wkey == wkey.wkey && a.role == code).Count() > 0) {
                                result.message = "所选角色有授权用户，请先移除相关用户";
                            }
                            else {
                                db.OrganRole.RemoveRange(db.OrganRole.Where(a => a.wkey == wkey.wkey && a.role == code).ToList());
                                db.Roles.Remove(roles);
                                if (db.SaveChanges() > 0) {
                                    result.success = true;
                                    result.message = "删除成功";
                                }
                                else {
                                    result.message = "删除失败";
                                }
                            }
                        }
                        catch (Exception ex) {
                            Loger.Error(ex.Message);
                            result.message = ex.Message;
                        }
                    }
                    return Json(result);
                }
                else if (method == "get") {
                    var result = new ApiResult<string>();
                    var code = GetRequest("code", "");
                    if (code.IsNullOrEmpty()) {
                        result.message = "未找到要编辑的记录";
                    }
                    else {
                        try {
                            var roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == code).SingleOrDefault();
                            if (roles == null) {
                                result.message = "所选角色无效";
                            }
                            else {
                                return Json(new ApiResult<object> {
                                    success = true,
                                    message = "success",
                                    data = new {
                                        code = roles.code,
                                        name = roles.name,
                                        type = roles.type
                                    }
                                });
                            }
                        }
                        catch (Exception ex) {
                            Loger.Error(ex.Message);
                            result.message = ex.Message;
                        }
                    }
                    return Json(result);
                }
                else if (method == "list") {
                    Expression<Func<Models.Roles, bool>> exp = a => a.wkey == wkey.wkey;
                    // When _SingleOrgans is set, only type 0 roles are listed, which hides the
                    // organ-level roles.
                    if (_SingleOrgans) {
                        exp = exp.And(w => w.type == 0);
                    }
                    Pager<object> pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                    pager.total = db.Roles.Where(exp).Count();
                    foreach (var row in db.Roles.Where(exp).OrderBy(a => a.create).OrderBy(a => a.type).Skip(pager.skip).Take(pager.size).ToList()) {
                        int count = 0;
                        // For type 0 roles, the count is the number of accounts holding the role.
                        // For type 1 roles, it is the number of distinct accounts holding it in at
                        // least one organ.
                        if (row.type == 0) {
                            count = db.Account.Where(a => a.wkey == row.wkey && a.role == row.code).Count();
                        }
                        else {
                            count = db.OrganRole.Where(a => a.wkey == row.wkey && a.role == row.code).Select(a => a.sid).Distinct().Count();
                        }
                        pager.rows.Add(new {
                            id = row.id,
                            type = row.type,
                            code = row.code,
                            name = row.name,
                            account = count,
                            create = row.create == 0 ? "" : Wlniao.DateTools.FormatUnix(row.create, "yyyy-MM-dd HH:mm:ss")
                        });
                    }
                    return Json(pager);
                }
                else if (method == "authority") {
                    var app = GetRequest("app", "");
                    var code = GetRequest("code", "");
                    Pager<object> pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                    if (string.IsNullOrEmpty(code)) {
                        pager.message = "请先选择要编辑的角色";
                    }
                    else {
                        Models.Roles roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == code).FirstOrDefault();
                        if (roles == null) {
                            pager.message = "您所选的角色无效";
                        }
                        else {
                            var SearchKey = GetRequest("key", "");
                            var type = GetRequestInt("type");
                            // A type 1 role always shows type 2 authority points, whatever type
                            // was requested.
                            if (roles.type == 1) {
                                type = 2;
                            }
                            var apps = db.App.Where(a => a.wkey == wkey.wkey).ToList();
                            Expression<Func<Models.Authority, bool>> exp = a => a.wkey == wkey.wkey && a.type == type;
                            if (!string.IsNullOrEmpty(app)) {
                                exp = exp.And(a => a.app == app);
                            }
                            if (!string.IsNullOrEmpty(SearchKey)) {
                                exp = exp.And(a => a.code.Contains(SearchKey) || a.name.Contains(SearchKey));
                            }
                            foreach (var row in db.Authority.Where(exp).OrderBy(a => a.code).ToList()) {
                                string AppName = string.IsNullOrEmpty(row.app) || row.app == "system" ? "系统功能" : apps.Where(a => a.app == row.app).Select(a => a.name).FirstOrDefault();
                                // Matching on the comma-wrapped code keeps partial matches out:
                                // "A" is found in ",A,B," but not in ",AB,".
                                pager.rows.Add(new { row.id, app = string.IsNullOrEmpty(AppName) ? "未知" : AppName, row.type, row.code, row.name, row.description, status = !string.IsNullOrEmpty(roles.permission) && roles.permission.Contains("," + row.code + ",") });
                            }
                        }
                    }
                    return Json(pager);
                }
                else if (method == "setauthority") {
                    var code = GetRequest("code", "");
                    var authorize = GetRequest("authority", "");
                    if (string.IsNullOrEmpty(code)) {
                        return Json(new { message = "请先选择要编辑的角色" });
                    }
                    if (string.IsNullOrEmpty(authorize)) {
                        return Json(new { message = "请先选择要设置的权限点" });
                    }
                    Models.Roles roles = db.Roles.Where(a => a.wkey == wkey.wkey && a.code == code).FirstOrDefault();
                    if (roles == null) {
                        return Json(new { message = "您所选的角色无效" });
                    }
                    // setauthority toggles one code. An empty string becomes ",X,". An existing
                    // ",X," is replaced by "," to remove it. Otherwise "X," is appended, since the
                    // string already ends with a comma. For example, ",A,B," toggling "C" gives
                    // ",A,B,C,", and toggling "A" gives ",B,".
                    if (string.IsNullOrEmpty(roles.permission)) {
                        roles.permission = "," + authorize + ",";
                    }
                    else if (roles.permission.Contains("," + authorize + ",")) {
                        roles.permission = roles.permission.Replace("," + authorize + ",", ",");
                    }
                    else {
                        roles.permission = roles.permission + authorize + ",";
                    }
                    db.Roles.Update(roles);
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，操作已保存" });
                    }
                    else {
                        return Json(new { message = "提交失败，请稍后再试" });
                    }
                }
                else {
                    ViewBag.LabelApp = Models.Label.GetName(wkey.wkey, "app", "应用", db);
                    ViewBag.LabelOrgan = Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region 权限点管理
        /// <summary>
        /// 权限点管理
        /// </summary>
        /// <returns></returns>
        public IActionResult authority() {
            if (Right("System_RoleRight")) {
                if (method == "set") {
                    var app = GetRequest("app", "");
                    var code = GetRequest("code", "");
                    var name = GetRequest("name", "");
                    var type = GetRequestInt("type");
                    var description = GetRequest("description", "");
                    var editcode = GetRequest("editcode", "");
                    if (string.IsNullOrEmpty(code)) {
                        return Json(new { message = "权限点编码必须填写" });
                    }
                    // Authority codes must pass the same IsLetterNumber check as role codes.
                    if (!StringUtil.IsLetterNumber(code)) {
                        return Json(new { message = "角色编码格式错误" });
                    }
                    if (string.IsNullOrEmpty(name)) {
                        return Json(new { message = "权限点名称必须填写" });
                    }
                    // Same lookup-by-code pattern as role set: editcode only marks edit mode, and
                    // the code itself cannot be changed.
                    Models.Authority mod = string.IsNullOrEmpty(code) ? null : db.Authority.Where(a => a.wkey == wkey.wkey && a.code == code).FirstOrDefault();
                    if (string.IsNullOrEmpty(editcode) && mod != null) {
                        return Json(new { message = "权限编码已存在，请重新填写" });
                    }
                    if (mod == null && string.IsNullOrEmpty(editcode)) {
                        db.Authority.Add(new Models.Authority {
                            id = Guid.NewGuid().ToString(),
                            wkey = wkey.wkey,
                            code = code,
                            name = name,
                            type = type,
                            app = app,
                            description = description
                        });
                    }
                    else {
                        if (mod == null) {
                            return Json(new { message = "所选权限点无效或已删除" });
                        }
                        mod.name = name;
                        mod.type = type;
                        mod.app = app;
                        mod.description = description;
                        db.Authority.Update(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "权限点保存成功", data = code });
                    }
                    else {
                        return Json(new { message = "角色保存失败" });
                    }
                }
                else if (method == "del") {
                    var result = new ApiResult<string>();
                    var app = GetRequest("app", "");
                    var code = GetRequest("code", "");
                    if (code.IsNullOrEmpty()) {
                        result.message = "请先选择要删除的权限点";
                    }
                    else {
                        try {
                            // The same code can exist more than once, with different app values,
                            // so every row with the code is loaded.
                            var list = db.Authority.Where(a => a.wkey == wkey.wkey && a.code == code).ToList();
                            if (list == null || list.Count == 0) {
                                result.message = "所选权限点无效，请重新选择";
                            }
                            else {
                                // When the code exists only once, any role whose permission string
                                // still contains it blocks the delete. When there are several
                                // rows, the code remains after this delete, so the role check is
                                // skipped.
                                if (list.Count == 1 && db.Roles.Where(a => a.wkey == wkey.wkey && a.permission.Contains("," + code + ",")).Count() > 0) {
                                    result.message = "所选权限点已有授权角色 ，请先移除相关授权";
                                    return Json(result);
                                }
                                // With several rows, the row is chosen by app. An empty app
                                // selects the system row, meaning an empty app or "system". If
                                // nothing matches, nothing is deleted.
                                var row = list.Count == 1 ? list[0] : (string.IsNullOrEmpty(app) ? list.Where(a => string.IsNullOrEmpty(a.app) || a.app == "system").FirstOrDefault() : list.Where(a => a.app == app).FirstOrDefault());
                                if (row != null) {
                                    db.Authority.Remove(row);
                                    if (db.SaveChanges() > 0) {
                                        result.success = true;
                                        result.message = "操作成功，权限点已删除";
                                    }
                                    else {
                                        result.message = "操作失败，权限点未删除";
                                    }
                                }
                                else {
                                    result.message = "操作失败，权限点未删除";
                                }
                            }
                        }
                        catch (Exception ex) {
                            Loger.Error(ex.Message);
                            result.message = ex.Message;
                        }
                    }
                    return Json(result);
                }
                else if (method == "get") {
                    var result = new ApiResult<string>();
                    var code = GetRequest("code", "");
                    if (code.IsNullOrEmpty()) {
                        result.message = "未找到要编辑的记录";
                    }
                    else {
                        try {
                            // SingleOrDefault throws when the code exists under several apps. The
                            // catch reports the exception text as the message.
                            var mod = db.Authority.Where(a => a.wkey == wkey.wkey && a.code == code).SingleOrDefault();
                            if (mod == null) {
                                result.message = "所选权限 无效";
                            }
                            else {
                                return Json(new ApiResult<object> {
                                    success = true,
                                    message = "success",
                                    data = new {
                                        code = mod.code,
                                        name = mod.name,
                                        type = mod.type,
                                        description = mod.description
                                    }
                                });
                            }
                        }
                        catch (Exception ex) {
                            Loger.Error(ex.Message);
                            result.message = ex.Message;
                        }
                    }
                    return Json(result);
                }
                else if (method == "list") {
                    var app = GetRequest("app", "");
                    var type = GetRequestInt("type");
                    var SearchKey = GetRequest("key", "");
                    Expression<Func<Models.Authority, bool>> exp = a => a.wkey == wkey.wkey && a.type == type;
                    if (!string.IsNullOrEmpty(app)) {
                        // The app filter "system" matches rows with an empty app as well as rows
                        // whose app is "system", the same convention used for the display name.
                        if (string.IsNullOrEmpty(app) || app == "system") {
                            exp = exp.And(a => string.IsNullOrEmpty(a.app) || a.app == "system");
                        }
                        else {
                            exp = exp.And(a => a.app == app);
                        }
                    }
                    if (!string.IsNullOrEmpty(SearchKey)) {
                        exp = exp.And(a => a.code.Contains(SearchKey) || a.name.Contains(SearchKey));
                    }
                    var apps = db.App.Where(a => a.wkey == wkey.wkey).ToList();
                    Pager<object> pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                    pager.total = db.Authority.Where(exp).Count();
                    // Paging uses pager.skip, while the total is counted over the full filtered
                    // set.
                    foreach (var row in db.Authority.Where(exp).OrderBy(a => a.code).Skip(pager.skip).Take(pager.size).ToList()) {
                        string AppName = string.IsNullOrEmpty(row.app) || row.app == "system" ? "系统功能" : apps.Where(a => a.app == row.app).Select(a => a.name).FirstOrDefault();
                        pager.rows.Add(new { row.id, appkey = row.app, app = string.IsNullOrEmpty(AppName) ? "未知" : AppName, row.type, row.code, row.name, row.description });
                    }
                    return Json(pager);
                }
                else {
                    ViewBag.LabelApp = Models.Label.GetName(wkey.wkey, "app", "应用", db);
                    ViewBag.LabelOrgan = Models.Label.GetName(wkey.wkey, "organ", "机构", db);
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region 注册应用管理
        /// <summary>
        /// 注册应用管理
        /// </summary>
        /// <returns></returns>
        public IActionResult apps() {
            if (Right("System_Apps")) {
                if (method == "pager") {
                    // The apps pager reads no paging values and returns every app of the wkey.
                    Pager<object> pager = new Pager<object>();
                    try {
                        Expression<Func<Models.App, bool>> exp = c => c.wkey == wkey.wkey;
                        pager.total = db.App.Where(exp).Count();
                        pager.rows = new List<object>();
                        foreach (var mod in db.App.Where(c => c.wkey == wkey.wkey).OrderBy(c => c.id).OrderBy(c => c.sort >= 0)) {
                            pager.rows.Add(new { mod.id, mod.app, mod.name, mod.https, mod.sort, mod.host });
                        }
                    }
                    catch (Exception ex) {
                        Loger.Error(ex.Message);
                    }
                    return Json(pager);
                }
                else if (method == "filters") {
                    List<object> filters = new List<object>();
                    try {
                        // The list begins with a fixed "system" entry, matching how authority
                        // points with an empty or "system" app are labelled, followed by one entry
                        // for each registered app.
                        filters.Add(new { key = "system", value = "系统功能" });
                        foreach (var mod in db.App.Where(c => c.wkey == wkey.wkey).OrderBy(c => c.id)) {
                            filters.Add(new { key = mod.app, value = mod.name });
                        }
                    }
                    catch (Exception ex) {
                        Loger.Error(ex.Message);
                    }
                    return Json(filters);
                }
                else if (method == "https") {
                    var app = GetRequestNoSecurity("app", "");
                    var mod = db.App.Where(a => a.wkey == wkey.wkey && a.app == app).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要编辑的记录无效" });
                    }
                    else {
                        // https toggles between 0 and 1. Any non-zero value becomes 0.
                        mod.https = mod.https == 0 ? 1 : 0;
                        db.App.Update(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = Models.Label.GetName(wkey.wkey, "app", "应用", db) + "信息更新成功" });
                    }
                    else {
                        return Json(new { message = "提交失败，" + Models.Label.GetName(wkey.wkey, "app", "应用", db) + "信息未更新" });
                    }
                }
                else if (method == "state") {
                    var app = GetRequestNoSecurity("app", "");
                    var mod = db.App.Where(a => a.wkey == wkey.wkey && a.app == app).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要编辑的记录无效" });
                    }
                    else {
                        // state flips the sign of sort. 0 becomes -1, and any other value is
                        // negated, so 5 becomes -5 and then 5 again. An original 0 comes back as
                        // 1, not 0.
                        mod.sort = mod.sort == 0 ? -1 : mod.sort * -1;
                        db.App.Update(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = Models.Label.GetName(wkey.wkey, "app", "应用", db) + "信息更新成功" });
                    }
                    else {
                        return Json(new { message = "提交失败，" + Models.Label.GetName(wkey.wkey, "app", "应用", db) + "信息未更新" });
                    }
                }
                else if (method == "del") {
                    var app = GetRequestNoSecurity("app", "");
                    var mod = db.App.Where(a => a.wkey == wkey.wkey && a.app == app).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要移除的" + Models.Label.GetName(wkey.wkey, "app", "应用", db) + "无效" });
                    }
                    else {
                        // Removing an app also removes that app's Enum and AppMenu rows. All three
                        // removals are committed by the one SaveChanges below.
                        db.Enum.RemoveRange(db.Enum.Where(a => a.wkey == wkey.wkey && a.app == app).ToArray());
                        db.AppMenu.RemoveRange(db.AppMenu.Where(a => a.wkey == wkey.wkey && a.app == app).ToArray());
                        db.App.Remove(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = Models.Label.GetName(wkey.wkey, "app", "应用", db) + "已移除，如需再次使用请重新" + Models.Label.GetName(wkey.wkey, "install", "注册", db) });
                    }
                    else {
                        return Json(new { message = "操作失败，" + Models.Label.GetName(wkey.wkey, "app", "应用", db) + "未移除" });
                    }
                }
                else {
                    ViewBag.LabelApp = Models.Label.GetName(wkey.wkey, "app", "应用", db);
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region 标签名管理
        /// <summary>
        /// 标签名管理
        /// </summary>
        /// <returns></returns>
        public IActionResult labels() {
            // The labels page reuses the System_Apps right.
            if (Right("System_Apps")) {
                if (method == "pager") {
                    Pager<object> pager = new Pager<object>();
                    try {
                        Expression<Func<Models.Label, bool>> exp = c => c.wkey == wkey.wkey;
                        pager.total = db.Label.Where(exp).Count();
                        pager.rows = new List<object>();
                        foreach (var mod in db.Label.Where(c => c.wkey == wkey.wkey).OrderBy(c => c.key)) {
                            pager.rows.Add(new { mod.id, mod.key, mod.label });
                        }
                    }
                    catch (Exception ex) {
                        Loger.Error(ex.Message);
                    }
                    return Json(pager);
                }
                else if (method == "update") {
                    // update only changes the text of an existing label key. Unknown keys are
                    // rejected, never created.
                    var key = GetRequestNoSecurity("key", "");
                    var label = GetRequestNoSecurity("label", "");
                    if (string.IsNullOrEmpty(key)) {
                        return Json(new { message = "未指定要设置的标签名称" });
                    }
                    if (string.IsNullOrEmpty(label)) {
                        return Json(new { message = "请填写标签名称" });
                    }
                    var mod = db.Label.Where(a => a.wkey == wkey.wkey && a.key == key).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要设置的值无效" });
                    }
                    mod.label = label;
                    db.Label.Update(mod);
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，标签名称已更新" });
                    }
                    else {
                        return Json(new { message = "提交失败，设置未保存" });
                    }
                }
                // Any other method value renders the labels page.
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region 数据字段管理
        /// <summary>
        /// 数据字段管理
        /// </summary>
        /// <returns></returns>
        public IActionResult enums() {
            if (Right("System_Enums")) {
                // id is shared by the set, del and get branches.
                var id = GetRequestNoSecurity("id", "");
                if (method == "set") {
                    var app = GetRequest("app", "");
                    var key = GetRequest("key", "");
                    var label = GetRequest("label", "");
                    var parent = GetRequest("parent", "");
                    if (string.IsNullOrEmpty(key)) {
                        return Json(new { message = "Key值不能为空，请填写" });
                    }
                    if (string.IsNullOrEmpty(label)) {
                        return Json(new { message = "Label名称不能为空，请填写" });
                    }
                    // Stored keys include the parent: parent "color" and key "red" give key
                    // "color-red", and the parent field is stored as "color" after the trim below.
                    if (!string.IsNullOrEmpty(parent)) {
                        parent += "-";
                    }
                    // When editing by id, the app must also match, so an id from another app is
                    // treated as invalid.
                    var mod = string.IsNullOrEmpty(id) ? null : db.Enum.Where(a => a.app == app && a.wkey == wkey.wkey && a.id == id).OrderBy(a => a.sort).FirstOrDefault();
                    if (mod == null) {
                        if (string.IsNullOrEmpty(id)) {
                            // For a new entry, an existing row with the same full key is reused
                            // only when its state is negative; it is overwritten and keeps its id.
                            // A row with state 0 or more is rejected as a duplicate.
                            mod = db.Enum.Where(a => a.app == app && a.wkey == wkey.wkey && a.key == parent + key).OrderBy(a => a.sort).FirstOrDefault();
                            if (mod == null) {
                                mod = new Models.Enum {
                                    app = app,
                                    wkey = wkey.wkey,
                                    key = parent + key,
                                    system = 0
                                };
                            }
                            else if (mod.state >= 0) {
                                return Json(new { message = "Key值已存在，请修改后再提交" });
                            }
                        }
                        else {
                            return Json(new { message = "要编辑的记录无效" });
                        }
                    }
                    else if (mod.key != parent + key) {
                        // When the full key changes, children whose parent equals the old key are
                        // re-pointed to the new key in the same save.
                        foreach (var m in db.Enum.Where(c => c.app == app && c.wkey == wkey.wkey && c.parent == mod.key)) {
                            m.parent = parent + key;
                            db.Enum.Update(m);
                        }
                        mod.key = parent + key;
                    }
                    mod.label = label;
                    // TrimEnd removes the "-" added above. An empty parent stays empty.
                    mod.parent = parent.TrimEnd('-');
                    mod.description = GetRequest("description", "");
                    mod.sort = GetRequestInt("sort");
                    // state comes from the request. The tree branch shows only rows with state 0
                    // or more.
                    mod.state = GetRequestInt("state");
                    if (string.IsNullOrEmpty(mod.id)) {
                        mod.id = MyContext.NewId();
                        db.Enum.Add(mod);
                    }
                    else {
                        db.Enum.Update(mod);
                    }
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，数据字段已更新", data = mod.id });
                    }
                    else {
                        return Json(new { message = "提交失败，您的操作未保存" });
                    }
                }
                else if (method == "tree") {
                    var app = GetRequest("app", "");
                    var parent = GetRequest("parent", "");
                    List<object> list = new List<object>();
                    Expression<Func<Models.Enum, bool>> exp = c => c.wkey == wkey.wkey && c.state >= 0;
                    // "_empty" is the key given to the tree's root nodes. It stands for "no
                    // parent" here and "no app" below.
                    if (string.IsNullOrEmpty(parent) || parent == "_empty") {
                        exp = exp.And(c => string.IsNullOrEmpty(c.parent));
                    }
                    else {
                        exp = exp.And(c => c.parent == parent);
                    }
                    if (string.IsNullOrEmpty(app) || app == "_empty") {
                        exp = exp.And(c => string.IsNullOrEmpty(c.app));
                    }
                    else {
                        exp = exp.And(c => c.app == app);
                    }
                    foreach (var row in db.Enum.Where(exp).OrderBy(a => a.sort)) {
                        list.Add(new {
                            id = row.id,
                            app = row.app,
                            key = row.key,
                            label = row.label,
                            description = row.description,
                            sort = row.sort == 0 ? 999 : row.sort,
                            state = row.state,
                        });
                    }
                    // The very first tree request, with neither app nor parent, returns a
                    // synthetic "基础数据" root holding the app-less top-level entries, plus one empty
                    // root for each app. New ids are generated on every call, and an app's
                    // children arrive in later requests that carry its app value.
                    if (string.IsNullOrEmpty(app) && string.IsNullOrEmpty(parent)) {
                        List<object> data = new List<object>();
                        if (string.IsNullOrEmpty(app)) {
                            data.Add(new { id = MyContext.NewId(), app = "_empty", key = "_empty", label = "基础数据", children = list, description = "字段Key值" });
                        }
                        foreach (var row in db.App.Where(a => a.wkey == wkey.wkey).OrderBy(a => a.id).OrderBy(a => a.sort)) {
                            data.Add(new { id = MyContext.NewId(), app = row.app, key = "_empty", label = row.name, children = new List<object>(), description = "应用：" + row.app });
                        }
                        return Json(data);
                    }
                    else {
                        return Json(list);
                    }
                }
                else if (method == "del") {
                    // del removes a single row by id within the current wkey.
                    var mod = db.Enum.Where(a => a.id == id && a.wkey == wkey.wkey).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "要删除的记录无效" });
                    }
                    db.Enum.Remove(mod);
                    if (db.SaveChanges() > 0) {
                        return Json(new { result = true, message = "提交成功，记录已删除" });
                    }
                    else {
                        return Json(new { message = "提交失败，记录未删除" });
                    }
                }
                else if (method == "get") {
                    var mod = db.Enum.Where(a => a.wkey == wkey.wkey && a.id == id).FirstOrDefault();
                    if (mod == null) {
                        return Json(new { message = "未找到要编辑的记录" });
                    }
                    return Json(new ApiResult<object> {
                        success = true,
                        message = "success",
                        data = new {
                            id = mod.id,
                            key = mod.key.StartsWith(mod.parent + "-") ? mod.key.Substring(mod.parent.Length + 1) : mod.key,
                            label = mod.label,
                            parent = mod.parent,
                            description = mod.description,
                            sort = mod.sort,
                            state = mod.state.ToString(),
                        }
                    });
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region 系统设置管理
        /// <summary>
        /// 系统设置管理
        /// </summary>
        /// <returns></returns>
        public IActionResult setting() {
            if (Right("System_Setting")) {
                if (method == "set") {
                    var key = GetRequest("key", "");
                    var val = GetRequest("value", "");
                    var description = GetRequest("description", "");
                    if (string.IsNullOrEmpty(key)) {
                        return Json(new { result = false, message = "Key未指定" });
                    }
                    // The result of Setting.Set is returned to the client as-is.
                    return Json(Models.Setting.Set(wkey.wkey, key, val, description, null));
                }
                else if (method == "get") {
                    var key = GetRequest("key", "");
                    // get returns the raw value stored for the key.
                    return Json(Models.Setting.Get(wkey.wkey, key));
                }
                else {
                    // The view receives a fixed set of setting keys, including the SMS and WeChat
                    // credentials.
                    ViewBag.Token = Models.Setting.Get(wkey.wkey, "Token");
                    ViewBag.OrganName = Models.Setting.Get(wkey.wkey, "OrganName");
                    ViewBag.SystemName = Models.Setting.Get(wkey.wkey, "SystemName");
                    ViewBag.SmsAppKey = Models.Setting.Get(wkey.wkey, "SmsAppKey");
                    ViewBag.SmsAppSecret = Models.Setting.Get(wkey.wkey, "SmsAppSecret");
                    ViewBag.SmsSignName = Models.Setting.Get(wkey.wkey, "SmsSignName");
                    ViewBag.SmsTemplate = Models.Setting.Get(wkey.wkey, "SmsTemplate");
                    ViewBag.WxAppId = Models.Setting.Get(wkey.wkey, "WxAppId");
                    ViewBag.WxAppSecret = Models.Setting.Get(wkey.wkey, "WxAppSecret");
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion
        #endregion

        #region SUPPER(超级管理)
        /// <summary>
        /// 系统设置参数管理
        /// </summary>
        /// <returns></returns>
        public IActionResult settings() {
            // settings requires the System_Super right, separate from the System_Setting right
            // used by setting.
            if (Right("System_Super")) {
                if (method == "pager") {
                    Pager<object> pager = new Pager<object>();
                    try {
                        Expression<Func<Models.Setting, bool>> exp = c => c.wkey == wkey.wkey;
                        pager.total = db.Setting.Where(exp).Count();
                        pager.rows = new List<object>();
                        foreach (var mod in db.Setting.Where(c => c.wkey == wkey.wkey).OrderBy(c => c.key)) {
                            pager.rows.Add(new { mod.id, mod.key, mod.value, mod.description });
                        }
                    }
                    catch (Exception ex) {
                        Loger.Error(ex.Message);
                    }
                    return Json(pager);
                }
                else if (method == "update") {
                    var key = GetRequestNoSecurity("key", "");
                    var value = GetRequestNoSecurity("value", "");
                    if (string.IsNullOrEmpty(key)) {
                        return Json(new { message = "未指定要设置的标签名称" });
                    }
                    // update refuses an empty value, so this branch cannot clear a setting.
                    if (string.IsNullOrEmpty(value)) {
                        return Json(new { message = "请填写标签名称" });
                    }
                    return Json(Models.Setting.Set(wkey.wkey, key, value, "", null));
                }
                else {
                    ViewBag.Wid = wkey.wkey;
                }
                return View();
            }
            else {
                return NoRight();
            }
        }
        #endregion

        #region HELPER(助手)
        /// <summary>
        /// 助手 
        /// </summary>
        /// <returns></returns>
        public IActionResult helper() {
            // helper has no rights check. pinyin returns the pinyin spelling of str in message,
            // and any other method value gets empty content.
            if (method == "pinyin") {
                string str = GetRequest("str", "");
                str = StringUtil.Chs2PinyinSpell(str);
                return Json(new { success = true, message = str });
            }
            return Content("");
        }
        #endregion
    }
}
