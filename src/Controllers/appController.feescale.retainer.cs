/*
 * Serves two controller actions, fee scales and retainer records, each branching on the method
 * value and falling back to rendering a view when it matches no branch. Branches read request
 * values through the GetRequest helpers, query or write through db, and answer with JSON. Every
 * branch that writes checks PermissionOrgan before saving. Fee scales are soft-deleted by setting
 * state to -1, and their list queries skip that state. Retainer rows are always added with ispay
 * 0. Verify later confirms a row and stores a running balance built from the student's other
 * confirmed rows, and total sums confirmed rows by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Models;
using Wlniao;
using Convert = System.Convert;
using Wlniao.Data;
using Wlniao.i;
using Wlniao.IM;
namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 收费项目
        /// </summary>
        public IActionResult feescale()
        {
            // Id is shared by the set, del and get branches; in set, an empty Id means a new fee
            // scale is being created.
            var Id = GetRequestNoSecurity("Id");
            if (method== "set")
            {
                var name = GetRequest("name");
                var price = GetRequest("price");
                var feenumber = GetRequest("feenumber");
                var organ = GetRequest("organ");
                // amount only carries the TryParse result for the format check; the stored price
                // is converted again from the same text further down.
                double amount = 0;
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new { message = "收费项目不能为空，请填写" });
                }
                else if (string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (!double.TryParse(price, out amount))
                {
                    return Json(new { message = "单价金额格式不对" });
                }
                else if (!PermissionOrgan(organ,"School_FeeScale_Editor",_sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Validation runs in a fixed order: name, organ, price format, then
                // PermissionOrgan on the submitted organ with School_FeeScale_Editor. The first
                // failure returns its message before any database access. The existing row is
                // looked up only inside the current wkey.
                var row = string.IsNullOrEmpty(Id)?null:db.FeeScale.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (row == null)
                {
                    // An Id that matches no row in this wkey is rejected instead of falling
                    // through, so an edit never turns into an insert.
                    if (string.IsNullOrEmpty(Id))
                    {
                        // New fee scales start at state 1; del later sets state -1, which the
                        // pager and tree queries exclude.
                        row = new FeeScale() { wkey = _wkey ,state=1};
                    }
                    else
                    {
                        return Json(new { message = "提交失败，要编辑的记录无效" });
                    }
                }
                row.name = name;
                row.feenumber = feenumber;
                row.price = Convert.ToDouble(price);
                row.organ = organ;                
                // An empty row.id is what separates a new row from an edited one: only new rows
                // get MyContext.NewId and are added, while existing rows are updated.
                if (string.IsNullOrEmpty(row.id))
                {
                    row.id = MyContext.NewId();
                    db.Add(row);
                }
                else
                {
                    db.Update(row);
                }
                if (db.SaveChanges() > 0)
                {
                    // The select_organ cookie keeps the organ of the saved record; the retainer
                    // set and refund branches write the same cookie.
                    Response.Cookies.Append("select_organ",row.organ);
                    return Json(new { success = true, message = "提交成功，收费标准已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                var key = GetRequest("key");           
                var school = GetRequest("school");
                var pager = new Pager<object>();
                // page is one-based. For example, page 3 with rows 20 skips 40 records and takes
                // the next 20.
                pager.index = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                if(string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The base filter keeps rows of this wkey and the chosen school whose
                        // state is not -1; a non-empty key then narrows it to names containing the
                        // key.
                        Expression<Func<FeeScale, bool>> exp = c => c.wkey == _wkey && c.state != -1 && c.organ == school;
                        if (!string.IsNullOrEmpty(key))
                        {
                            exp = exp.And(c => c.name.Contains(key));
                        }
                        // total counts the whole filtered set before paging, so the client can
                        // work out the page count while rows holds only one page.
                        pager.total = db.FeeScale.Where(exp).Count();
                        pager.rows = new List<object>();
                        foreach (var row in db.FeeScale.Where(exp).OrderBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size))
                        {
                            // price is sent as text with two decimals, so 12.5 becomes "12.50".
                            pager.rows.Add(new
                            {
                                id = row.id,
                                name = row.name,
                                feenumber = row.feenumber,
                                price = row.price.ToString("F2")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any query error is logged and returned in pager.message; rows stays
                        // empty or partly filled.
                        Wlniao.Log.Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "tree")
            {
                var rows = new List<object>();
                var organ = GetRequest("organ");
                if (!string.IsNullOrEmpty(organ))
                {
                    try
                    {                        
                        // Returns every fee scale of the organ that is not soft-deleted, ordered
                        // by name and unpaged, including remarks. An empty organ or any exception
                        // yields an empty array.
                        foreach(var row in db.FeeScale.Where(c => c.wkey == _wkey && c.state != -1 && c.organ == organ).OrderBy(c => c.name))
                        {
                            rows.Add(new
                            {
                                id = row.id,
                                name = row.name,
                                price = row.price.ToString("F2"),
                                remarks = row.remarks
                            });
                        }
                    }
                    catch { }
                }
                return Json(rows);
            }
            else if (method == "del")
            {
                // The row is found by id alone; the delete permission is then checked against the
                // organ stored on that row.
                var row = db.FeeScale.Where(a => a.id == Id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (!PermissionOrgan(row.organ, "School_FeeScale_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Deletion is soft: state -1 keeps the record but hides it from pager and tree.
                row.state = -1;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { message = "提交成功，记录已删除" });
                }
                else
                {
                    return Json(new { message = "提交失败，记录未删除" });
                }
            }
            else if (method == "get")
            {
                // get returns an empty string through JsonStr when no row matches this wkey and
                // Id. Otherwise it returns the raw, unformatted price and the organ for the edit
                // form.
                var row = db.FeeScale.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (row == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new { id = row.id, name = row.name, feenumber = row.feenumber, price = row.price,organ=row.organ });
                }
            }
            else if (Permission("School_FeeScale"))
            {
                // The feenumber label comes from icommon.GetLabel, with 缴费代码 as the default text.
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber","缴费代码");
                return View("~/Views/charge/feescale.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }

        /// <summary>
        /// 预缴款
        /// </summary>
        public IActionResult retainer()
        {
            if (method == "set")
            {
                var organ = GetRequest("organ");
                var student = GetRequest("student");
                var amount = GetRequest("amount");
                // type is read as an integer, and 0 is rejected as unselected, so this branch
                // never creates a type 0 row.
                var type = GetRequestInt("type");
                var purpose = GetRequest("purpose");
                var remarks = GetRequest("remarks");
                // The amount must be present, parse as a double and not be negative; zero passes.
                double amou = 0;
                if (string.IsNullOrEmpty(student))
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (type == 0)
                {
                    return Json(new { message = "预缴类型未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(amount))
                {
                    return Json(new { message = "预缴金额未填写，请填写" });
                }
                else if (!double.TryParse(amount, out amou))
                {
                    return Json(new { message = "金额格式不对" });
                }
                else if (amou < 0)
                {
                    return Json(new { message = "缴费金额不能小于零" });
                }
                else if (string.IsNullOrEmpty(purpose))
                {
                    return Json(new { message = "预缴资金用途未选择，请选择 " });
                }
                else if (!PermissionOrgan(organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // PermissionOrgan is checked twice: once against the organ in the request, then
                // against the organ stored on the student found in this wkey.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                if (stu == null)
                {
                    return Json(new { message = "提交失败，要编辑的记录无效" });
                }
                else if (!PermissionOrgan(stu.organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // The new row takes its organ from the student rather than from the request. It
                // starts unpaid, with ispay 0, paytime 0 and an empty payid. Its balance is filled
                // in only when verify confirms it.
                var row = new RetainerFee() { id = MyContext.NewId(), wkey = _wkey, organ = stu.organ, student = student, amount = amou, create = DateTools.GetUnix(), type = type, paytime = 0, ispay = 0, payid = "",purpose=purpose,remarks=remarks };
                db.Add(row);
                if (db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ", row.organ);
                    // The new id is returned so the client can refer to the record just added.
                    return Json(new { success = true, message = "提交成功，缴费记录已添加", id = row.id });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "refund")
            {
                var organ = GetRequest("organ");
                var student = GetRequest("student");
                var amount = GetRequest("amount");
                var remarks = GetRequest("remarks");
                double amou = 0;
                if (string.IsNullOrEmpty(student))
                {
                    return Json(new { message = "退款学员未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(amount))
                {
                    return Json(new { message = "退款金额未填写，请填写" });
                }
                else if (!double.TryParse(amount, out amou))
                {
                    return Json(new { message = "金额格式不对" });
                }
                else if (amou < 0)
                {
                    return Json(new { message = "退款金额不能小于零" });
                }
                else if (!PermissionOrgan(organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                if (stu == null)
                {
                    return Json(new { message = "提交失败，要编辑的记录无效" });
                }
                else if (!PermissionOrgan(stu.organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // A refund is stored as a negated type 4 row, so a refund of 50 is saved with
                // amount -50. No purpose is set.
                var row = new RetainerFee() { id = MyContext.NewId(), wkey = _wkey, organ = stu.organ, student = student, amount = 0-amou, create = DateTools.GetUnix(), type = 4, paytime = 0, ispay = 0, payid = "", remarks = remarks };
                db.Add(row);
                if (db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ", row.organ);
                    return Json(new { success = true, message = "提交成功，退款记录已添加", id = row.id });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "verify")
            {
                var id = GetRequest("id");
                // The record is looked up by id alone; the permission check below uses the organ
                // stored on the row.
                var row = db.RetainerFee.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                else if (row.ispay > 0)
                {
                    return Json(new { message = "此记录已审核，请勿重复操作" });
                }
                else if (row.type >= 0 && row.type < 3)
                {
                    // Types 0, 1 and 2 are turned away as needing no review. Only rows with a type
                    // below 0 or of 3 and above, such as a type 4 refund, reach confirmation.
                    return Json(new { message = "此记录无须审核" });
                }
                else if (!PermissionOrgan(row.organ, "School_Retainer_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                row.ispay = 1;
                // The balance is the sum of the student's other confirmed rows in the same wkey
                // plus this row's amount. For example, earlier rows of 300 and -50 plus this row's
                // -100 give 150. Excluding this row's id keeps it from being counted twice, since
                // ispay was set to 1 just above.
                row.balance = db.RetainerFee.Where(a => a.wkey == row.wkey && a.student == row.student && a.ispay == 1 && a.id != row.id).Sum(a => a.amount) + row.amount;
                row.paytime = DateTools.GetUnix();
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已审核" });
                }
                else
                {
                    return Json(new { message = "提交失败，记录已审核" });
                }
            }
            else if (method == "pager")
            {
                var key = GetRequest("key");
                var type = GetRequest("type");
                var school = GetRequest("school");
                var student = GetRequest("student");
                var pager = new Pager<object>() { index = GetRequestInt("page"), size = GetRequestInt("rows") };
                // A student or a school must be given. The permission check runs on ListOrgan
                // built from both values.
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else if (!PermissionOrgan(ListOrgan(school, student), "School_Retainer", _sid))
                {
                    pager.message = "您暂无进行当前操作的权限";
                }
                else
                {
                    try
                    {
                        Expression<Func<RetainerFee, bool>> exp = c => c.wkey == _wkey;
                        // Without a student, only confirmed rows are listed. With a student, all
                        // of that student's rows are listed, pending ones included.
                        if (string.IsNullOrEmpty(student))
                        {
                            exp = exp.And(c => c.ispay == 1);
                        }
                        else
                        {
                            exp = exp.And(c => c.student == student);
                        }
                        if (!string.IsNullOrEmpty(school))
                        {
                            exp = exp.And(c => c.organ == school);
                        }
                        // The type, school and key filters are each added only when their request
                        // value is non-empty; key matches inside remarks.
                        if (!string.IsNullOrEmpty(type))
                        {
                            exp = exp.And(c => c.type == Convert.ToInt32(type));
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            exp = exp.And(c => c.remarks.Contains(key));
                        }
                        pager.total = db.RetainerFee.Where(exp).Count();
                        pager.rows = new List<object>();
                        // ispay ascending puts pending rows first, then newer paytime, then newer
                        // create. ToList loads the page before the per-row student-name queries
                        // run.
                        foreach (var row in db.RetainerFee.Where(exp).OrderBy(c=>c.ispay).ThenByDescending(c => c.paytime).ThenByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            // Numeric types map to display labels; a type outside -1 to 4 keeps an
                            // empty label.
                            string tn = "";
                            if (row.type == -1)
                            {
                                tn = "余额";
                            }
                            else if (row.type == 0)
                            {
                                tn = "抵扣";
                            }
                            else if (row.type == 1)
                            {
                                tn = "预缴";
                            }
                            else if (row.type == 2)
                            {
                                tn = "定金";
                            }
                            else if (row.type == 3)
                            {
                                tn = "退费";
                            }
                            else if (row.type == 4)
                            {
                                tn = "提现";
                            }
                            // An empty purpose shows "-"; otherwise the name comes from
                            // Wlniao.i.Enum.GetName with icommon.
                            var purpose = string.IsNullOrEmpty(row.purpose)?"-": Wlniao.i.Enum.GetName(icommon,row.purpose);
                            // amount is shown with a sign: 25 becomes "+ 25.00" and -40 becomes "-
                            // 40.00", while zero falls to the minus form as "- 0.00". balance and
                            // paytime stay blank while ispay is 0.
                            pager.rows.Add(new
                            {
                                id = row.id,
                                student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).Select(a => a.name).FirstOrDefault(),
                                amount = row.amount > 0 ? "+ " + row.amount.ToString("F2") : "- " + (0-row.amount).ToString("F2"),
                                balance = row.ispay == 0 ? "" : "￥ " + row.balance.ToString("F2"),
                                type = tn,
                                ispay = row.ispay,
                                payid = row.payid,
                                purpose =purpose,
                                remarks = row.remarks,
                                create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                                paytime = row.ispay == 0 ? "" : DateTools.FormatUnix(row.paytime, "yyyy年MM月dd日")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Wlniao.Log.Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "total")
            {
                var school = GetRequest("school");
                // Totals count only confirmed rows of this wkey, narrowed to one organ when school
                // is given.
                Expression<Func<RetainerFee, bool>> exp = c => c.wkey == _wkey && c.ispay == 1;
                if (!string.IsNullOrEmpty(school))
                {
                    exp = exp.And(c => c.organ == school);
                }
                var deposit = db.RetainerFee.Where(exp.And(a=>a.type==2)).Sum(a=>a.amount);
                var retainer = db.RetainerFee.Where(exp.And(a => a.type == 1)).Sum(a => a.amount);
                var reduction = db.RetainerFee.Where(exp.And(a => a.type == 0)).Sum(a => a.amount);
                // With no school, the message starts with 全校. The total balance adds the type 1
                // and type 0 sums and leaves deposits (type 2) out. For example, a retainer sum of
                // 500 and a type 0 sum of -120 give 380.
                return Json(new { success = true, message = (string.IsNullOrEmpty(school)?"全校":"")+"定金￥"+ deposit.ToString("F2") +"，预缴费用￥"+ retainer.ToString("F2") + "，已抵扣￥" + reduction.ToString("F2") +"，总余额￥" + (retainer + reduction).ToString("F2") });
            }
            else if (method == "del")
            {
                var id = GetRequest("id");
                // The record is found by id alone. Confirmed rows (ispay above 0) are never
                // deleted; types 1 and 2 get a different refusal message from the other types.
                var row = db.RetainerFee.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if(row.ispay > 0)
                {
                    if(row.type > 0 && row.type < 3)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }
                    else
                    {
                        return Json(new { message = "禁止删除此的记录" });
                    }
                }
                else if (!PermissionOrgan(row.organ, "School_Retainer_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // A Pay row linked by from "retainer" and this fromid is first refreshed with
                // PayCheck, and a paytime above 0 then blocks deletion. Otherwise the Pay row and
                // the retainer row are removed in the same SaveChanges.
                var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "retainer" && a.fromid == row.id).FirstOrDefault();
                if (pay != null)
                {
                    pay.PayCheck(icommon);
                    if(pay.paytime > 0)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }
                    db.Remove(pay);
                }
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已删除" });
                }
                else
                {
                    return Json(new { message = "提交失败，记录未删除" });
                }
            }
            else if (PermissionOrgan("organs", "School_Retainer", ""))
            {
                // The view is pre-filled from the student found in this wkey. When no student
                // matches, the organ comes from the request and the student fields stay empty.
                var _student = GetRequest("student");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ") : student.organ;
                ViewBag.Student = student == null ? "" : _student;                
                ViewBag.StudentName = student == null ? "" : student.name;
                // StudentShow appends ":" and the studentid only when studentid is non-empty, for
                // example "name:1024".
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                return View("~/Views/charge/retainer.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }
    }
}
