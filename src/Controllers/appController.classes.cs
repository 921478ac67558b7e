/*
 * Handles class records for the current _wkey through one action that branches on the request's
 * method value: "set" creates or edits, "pager" lists one page, "del" hides a record and "get"
 * returns one as JSON, and any other value renders the classes view. Every branch reads and writes
 * through the shared db field. Writes count as successful only when SaveChanges reports at least
 * one affected row. Deletion sets state to -1, and the pager's state >= 0 filter then leaves those
 * records out.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using Wlniao;
using Wlniao.Data;
using Wlniao.Http;
using Wlniao.Text;
using Microsoft.EntityFrameworkCore;
using Models;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// One context per controller instance, used by every branch of classes(), so tracked
        /// entities persist until the controller is discarded.
        /// </summary>
        protected MyContext db = new MyContext();
        public IActionResult classes()
        {
            // In "set", an empty id means create. A non-empty id must match an existing record
            // under the same _wkey.
            var id = GetRequestNoSecurity("id");
            if ("set" == method)
            {
                var t_name = GetRequest("name");
                var t_organ = GetRequest("organ");
                if (string.IsNullOrEmpty(t_name))
                {
                    return Json(new { Message = "名称不能为空，请填写" });
                }
                if (string.IsNullOrEmpty(t_organ))
                {
                    return Json(new { Message = "所属校园未选择，请选择" });
                }
                var ni = string.IsNullOrEmpty(id);
                // The lookup is scoped to _wkey, so an id belonging to another wkey counts as not
                // found and is rejected below instead of being created.
                var entity = ni ? null : db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (entity == null)
                {
                    if (ni)
                    {
                        // The organ is assigned only when the record is created, and grade starts
                        // empty.
                        entity = new Models.Classes() { wkey = _wkey, organ = t_organ, grade = "", state = 0 };
                    }else{
                        return Json(new { Message = "提交失败，要编辑的记录无效" });
                    }
                }
                else if (entity.organ != t_organ)
                {
                    // An existing class cannot be moved to another campus. A differing organ
                    // rejects the whole submission before any field is changed.
                    return Json(new { Message = "提交失败，禁止修改班级所属校园" });
                }
                entity.name = t_name;
                entity.state = GetRequestInt("state");
                entity.sort = GetRequestInt("sort");
                entity.remarks = GetRequest("remarks");
                // Only a newly built entity lacks an id, so it gets a fresh id and is added. A
                // loaded one is updated.
                if (string.IsNullOrEmpty(entity.id))
                {
                    entity.id = MyContext.NewId();
                    db.Add(entity);
                }
                else
                {
                    db.Update(entity);
                }
                if (db.SaveChanges() > 0)
                {
                    if(!string.IsNullOrEmpty(entity.organ)){
                        // Remembers the campus just saved, in a cookie.
                        Response.Cookies.Append("select_organ", entity.organ);
                    }
                    return Json(new { result = true, Message = "提交成功，班级信息已更新" });
                }
                return Json(new { Message = "提交失败，您的操作未保存" });
            }
            if ("pager" == method)
            {
                string key = GetRequest("key");
                string school = GetRequest("school");
                var p = new Pager<object>();
                // The page number is 1-based. For example, page 3 with rows 20 skips 40 records
                // and takes 20.
                p.index = GetRequestInt("page");
                p.size = GetRequestInt("rows");
                if(string.IsNullOrEmpty(school)){
                    p.message = "请选择需要管理的校园";
                }
                else 
                {
                    try
                    {
                        var organ = Wlniao.i.Organ.GetFullName(icommon,school);
                        // A negative state marks a deleted record, so the list starts from
                        // non-negative states only.
                        Expression<Func<Models.Classes, bool>> exp = c => c.wkey == _wkey && c.state >= 0;
                        if (string.IsNullOrEmpty(school))
                        {
                            exp = c => false;
                        }else{
                            exp = exp.And(c => c.organ == school);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            exp = exp.And(c => c.name.Contains(key));
                        }
                        // The total is counted with the same filter before paging, so it reflects
                        // all matches rather than the current page.
                        p.total = db.Classes.Count(exp);
                        p.rows = new List<object>();
                        // Active-first ordering (lower state first), then higher sort values, then
                        // by name, applied before Skip and Take so paging stays stable.
                        var list = db.Classes.Where(exp).OrderBy(c => c.state).ThenByDescending(c => c.sort).ThenBy(c => c.name).Skip((p.index - 1) * p.size).Take(p.size);
                        foreach (var i in list)
                        {
                            // A row whose organ equals the looked-up full name shows the school
                            // value as given. Other rows look up their own full name. A sort of
                            // zero or less is shown as blank.
                            p.rows.Add(new
                            {
                                id = i.id,
                                name = i.name,
                                organ = i.organ == organ ? school : Wlniao.i.Organ.GetFullName(icommon,i.organ),
                                state = i.state,
                                sort = i.sort>0 ? i.sort.ToString() : "",
                                remarks = i.remarks
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Wlniao.Log.Loger.Error(e.Message);
                        // Errors are logged and returned in the pager's message, leaving any rows
                        // already added.
                        p.message = e.Message;
                    }
                }
                return Json(p);
            }
            if ("del" == method)
            {
                var entity = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (entity == null)
                {
                    return Json(new { Message = "要删除的记录无效" });
                }
                // Soft delete: the row stays in the table with state -1.
                entity.state = -1;
                db.Update(entity);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, Message = "提交成功，记录已删除" });
                }
                return Json(new { Message = "提交失败，记录未删除" });
            }
            if ("get" == method)
            {
                var entity = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (entity == null)
                {
                    // A missing record yields an empty string instead of a JSON object.
                    return JsonStr("");
                }
                return Json(new
                {
                    id = entity.id,
                    name = entity.name,
                    organ = entity.organ,
                    state = entity.state,
                    sort = entity.sort>0 ? entity.sort.ToString() : "",
                    remarks = entity.remarks
                });
            }
            // Any unrecognised or absent method value falls through to the page view.
            return View("~/Views/school/classes.cshtml");
        }
    }
}
