/*
 * Handles the refund application page and its JSON actions, dispatching on the request's method
 * value: "set" creates a record, "pager" lists records, and "sendto", "reback", "verify" and
 * "delete" move a record through its states or remove it. Any other method value renders the page
 * view. Records follow a state cycle: 0 when created, 2 when sent for review, 1 when rejected, 3
 * when approved. Only records in state 0 or 1 may be sent or deleted, and only state 2 may be
 * rejected or approved. refundall lists records across all campuses behind one global permission,
 * and applies the same per-record transitions.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Attribute;
using Wlniao.Data;
using Wlniao.Log;
namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 温馨提示：相关功能信息不能修改，如下操作不当将不能进行当前页面操作
        /// 页面名称：退费申请表(记录每个学生报名每个班级的全部退费信息，其中不包含已统一处理的信息)
        /// 表名：Refund
        /// </summary>
        public IActionResult refund()
        {
            //增加一条记录
            if (method == "set")
            {
                // All inputs arrive as strings; count and amount are parsed below, and count may
                // be left blank.
                string selectorgan = GetRequest("organ", "");
                string _student = GetRequest("student", "");
                string _feescale = GetRequest("feescale", "");
                string _textcount = GetRequest("count", "");
                string _amount = GetRequest("amount", "");
                string _reasons = GetRequest("reasons", "");
                // A blank count is never parsed, so it stays 0 and is later shown as an empty cell
                // in the list.
                double _count = 0;
                double amount = 0f;
                // Checks run in this order and the first failure returns its message, so only one
                // error is reported per submit.
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new ApiResult<string>("缴费学员未选择，请选择"));
                }
                else if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(selectorgan))
                {
                    return Json(new ApiResult<string>("所属校园未选择，请选择"));
                }
                else if (string.IsNullOrEmpty(_feescale))
                {
                    return Json(new ApiResult<string>("缴费项目未选择，请选择"));
                }
                else if (!string.IsNullOrEmpty(_textcount) && !double.TryParse(_textcount, out _count))
                {
                    return Json(new ApiResult<string>("退费数量格式不对"));
                }
                else if (!double.TryParse(_amount, out amount))
                {
                    return Json(new ApiResult<string>("金额格式不对"));
                }
                else if (string.IsNullOrEmpty(_reasons))
                {
                    return Json(new ApiResult<string>("申请原因未填写，请填写"));
                }
                // The first permission check is against the campus posted by the form.
                if (!PermissionOrgan(selectorgan, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // The student is looked up within the current wkey, so an id from another wkey
                // counts as not found.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (student == null || string.IsNullOrEmpty(student.name))
                {
                    return Json(new ApiResult<string>("提交失败，要编辑的记录无效"));
                }
                // A second check is made against the student's own campus, because the new row
                // takes its organ from the student and not from the posted value.
                if (!PermissionOrgan(student.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // New rows start in state 0 with the current Unix time as create; the list sorts
                // on this value, newest first.
                Models.Refund row = new Models.Refund
                {
                    id = Models.MyContext.NewId(),
                    wkey = _wkey,
                    organ = student.organ,
                    student = _student,
                    create = Wlniao.DateTools.GetUnix(),
                    state = 0,
                    createsid = _sid
                };
                row.reasons = _reasons;
                row.feescale = _feescale;
                row.count = _count;
                row.amount = amount;
                // The fee item must be in the same wkey and the same campus as the student, and
                // its state must be above 0, or the submit is refused.
                var fee = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == row.organ && a.id == row.feescale).FirstOrDefault();
                if (fee != null && fee.state > 0)
                {
                    // The count and amount range checks run only after a valid fee item is found;
                    // a count of 0 is allowed, but the amount must be strictly positive.
                    if (row.count < 0)
                    {
                        return Json(new ApiResult<string>("退费数量不能小于零"));
                    }
                    if (row.amount <= 0)
                    {
                        return Json(new ApiResult<string>("退费金额必须大于零"));
                    }
                    // The fee item name is stored on the row, so the list shows it without a
                    // second lookup.
                    row.feescalename = fee.name;
                    db.Add(row);
                    // Success is judged by SaveChanges reporting at least one written row; the
                    // chosen campus is then kept in the select_organ cookie.
                    if (db.SaveChanges() > 0)
                    {
                        Response.Cookies.Append("select_organ", row.organ);
                        return Json(new ApiResult<bool, string>(true, "提交成功，优惠申请已添加，请尽快提交审核"));
                    }
                }
                else
                {
                    return Json(new ApiResult<string>("您选择的收费项目无效，请重新选择"));
                }
                // Reached when the fee item was valid but SaveChanges wrote no row.
                return Json(new ApiResult<string>("提交失败，您的操作未保存"));
            }
            //获取列表记录
            if (method == "pager")
            {
                string _key = GetRequest("key", "");
                string _term = GetRequest("term", "");
                string _school = GetRequest("school", "");
                string _student = GetRequest("student", "");
                // page and rows from the request give the 1-based page number and the page size.
                Wlniao.Data.Pager<object> pager = new Wlniao.Data.Pager<object>();
                pager.index = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                // A list request must name at least a student or a campus, or it returns an empty
                // pager that carries only a message.
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else if (!PermissionOrgan(ListOrgan(_school, _student), "School_Refund", _sid))
                {
                    pager.message = "您暂无进行当前操作的权限";
                }
                else
                {
                    try
                    {
                        // The filter starts with the wkey, and each non-empty input adds an AND
                        // condition, so giving both student and school narrows the result to their
                        // overlap.
                        Expression<Func<Models.Refund, bool>> whereLambda = c => c.wkey == _wkey ;
                        if (!string.IsNullOrEmpty(_student))
                        {
                            whereLambda = whereLambda.And(c => c.student ==  _student);
                        }
                        if(!string.IsNullOrEmpty(_school))
                        {
                           whereLambda = whereLambda.And(c => c.organ == _school);
                        }
                        if (!string.IsNullOrEmpty(_key))
                        {
                            // The keyword is matched only against the reasons text.
                            whereLambda = whereLambda.And(c => c.reasons.Contains(_key));
                        }
                        // Total counts every matching record before paging, so the client can work
                        // out how many pages there are.
                        pager.total = db.Refund.Where(whereLambda).Count();
                        pager.rows = new List<object>();
                        // Paging skips (index - 1) * size rows; for example page 3 with 20 rows
                        // skips 40 and takes up to 20, newest first.
                        foreach (var item in db.Refund.Where(whereLambda).OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            // Each row needs its student; rows whose student is missing or unnamed
                            // are skipped, so a page can hold fewer rows than size while total
                            // stays the same.
                            var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                            if (student == null || string.IsNullOrEmpty(student.name))
                            {
                                continue;
                            }
                            pager.rows.Add(new
                            {
                                id = item.id,
                                student = item.student,
                                studentname = student.name,
                                feescale = item.feescale,
                                feescalename = item.feescalename,
                                count = item.count.ToString("F2") == "0.00" ? "" : item.count.ToString("F2"),
                                amount = item.amount.ToString("F2"),
                                reasons = item.reasons,
                                state = item.state,
                                create = Wlniao.DateTools.FormatUnix(item.create, "yyyy年MM月dd日")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged, and the message is returned in the pager; rows added
                        // before the failure stay in the response.
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            //送审
            else if (method == "sendto")
            {
                // Sending for review accepts a record in state 0 or 1, so a rejected record can be
                // sent again after it is edited.
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state > 1)
                {
                    return Json(new ApiResult<string>("要送审的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // State 2 marks the record as awaiting review; from there only reback or verify
                // can change it.
                row.state = 2;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "送审成功，请等候相关人员审核"));
                }
                return Json(new ApiResult<string>("提交失败，记录未送审"));
            }
            //驳回
            else if (method == "reback")
            {
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                // Only a record awaiting review (state 2) can be rejected, and this needs the
                // verify permission, not the editor one.
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要驳回的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // Rejection returns the record to state 1, which again allows sending and
                // deletion.
                row.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请驳回成功"));
                }
                return Json(new ApiResult<string>("驳回失败，请稍后在重新操作"));
            }
            //审核
            else if (method == "verify")
            {
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                // Approval has the same precondition and permission as rejection.
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要审核的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // State 3 is final here: no action in this method accepts a record in state 3.
                row.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请审核成功"));
                }
                return Json(new ApiResult<string>("审核失败，请稍后在重新操作"));
            }
            //删除
            else if (method == "delete")
            {
               string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new ApiResult<string>("要删除的记录无效"));
                }
                // Records in state 2 or 3 cannot be deleted; only draft (0) and rejected (1)
                // records can be removed.
                if (row.state > 1)
                {
                    return Json(new ApiResult<string>("禁止删除已送审的记录"));
                }
                // Deletion needs its own permission, checked against the record's campus.
                if (!PermissionOrgan(row.organ, "School_Refund_Delete", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                }
                return Json(new ApiResult<string>("提交失败，记录未删除"));
            }
            // With no matching method, the page is rendered when the user holds the general refund
            // permission.
            if(Permission("School_Refund",""))
            {
                string _student = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                // When the student id does not resolve, the campus falls back to the organ request
                // value and the student fields are left empty.
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" :  _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                // The display text adds the student number only when it is present; for example a
                // name with number 1001 shows as name:1001, and without a number the name stands
                // alone.
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid)?"":":"+ student.studentid);
                return View("~/Views/charge/refund.cshtml");
            }
            else
            {
                // Users without the page permission get the no-permission response.
                return NoPermission(false);
            }
        }
        /// <summary>
        /// 温馨提示：相关功能信息不能修改，如下操作不当将不能进行当前页面操作
        /// 页面名称：所有批次退费申请表(记录所有学生报名每个班级的全部退费信息，其中不包含已统一处理的信息)
        /// 表名：Refund
        /// </summary>
        public IActionResult refundall()
        {
            //获取列表记录
            if (method == "pager")
            {
                // This list takes only a keyword; it has no campus or student filter.
                string _key = GetRequest("key", "");
                Wlniao.Data.Pager<object> pager = new Wlniao.Data.Pager<object>();
                pager.index = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                // One global permission gates the whole cross-campus list, and there is no
                // per-campus check on the rows it returns.
                if (!Permission("School_Refund_VerifyAll", ""))
                {
                    pager.message = "您暂无进行当前操作的权限";
                    return Json(pager);
                }
                try
                {
                    // Records from every campus in the wkey match, narrowed only by the optional
                    // keyword on reasons.
                    Expression<Func<Models.Refund, bool>> whereLambda = c => c.wkey == _wkey ;
                    if (!string.IsNullOrEmpty(_key))
                    {
                        whereLambda = whereLambda.And(c => c.reasons.Contains(_key));
                    }
                    pager.total = db.Refund.Where(whereLambda).Count();
                    pager.rows = new List<object>();
                    // Paging and the skipping of rows without a valid student work as in refund,
                    // so total can exceed the rows actually returned.
                    foreach (var row in db.Refund.Where(whereLambda).OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                    {
                        var student = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        if (student == null || string.IsNullOrEmpty(student.name))
                        {
                            continue;
                        }
                        pager.rows.Add(new
                        {
                            id = row.id,
                            organ = Wlniao.i.Organ.GetName(icommon,row.organ),
                            student = row.student,
                            studentname = student.name,
                            feescale = row.feescale,
                            feescalename = row.feescalename,
                            count = row.count.ToString("F2") == "0.00" ? "" : row.count.ToString("F2"),
                            amount = row.amount.ToString("F2"),
                            reasons = row.reasons,
                            state = row.state,
                            create = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged, and the message is returned in the pager, as in refund.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            //送审
            else if (method == "sendto")
            {
                // The state actions below keep the same rules as in refund, and they check
                // permission per record against the record's own campus.
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state > 1)
                {
                    return Json(new ApiResult<string>("要送审的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 2;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "送审成功，请等候相关人员审核"));
                }
                return Json(new ApiResult<string>("提交失败，记录未送审"));
            }
            //驳回
            else if (method == "reback")
            {
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                // Rejection requires state 2 and the verify permission on the record's campus,
                // then sets state 1.
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要驳回的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请驳回成功"));
                }
                return Json(new ApiResult<string>("驳回失败，请稍后在重新操作"));
            }
            //审核
            else if (method == "verify")
            {
                string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                // Approval requires state 2 and sets state 3.
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要审核的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请审核成功"));
                }
                return Json(new ApiResult<string>("审核失败，请稍后在重新操作"));
            }
            //删除
            else if (method == "delete")
            {
               string id = GetRequest("id", "");
                Models.Refund row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new ApiResult<string>("要删除的记录无效"));
                }
                // Deletion is refused once a record has been sent for review (state above 1).
                if (row.state > 1)
                {
                    return Json(new ApiResult<string>("禁止删除已送审的记录"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Delete", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                }
                return Json(new ApiResult<string>("提交失败，记录未删除"));
            }
            // The page view is rendered only for users holding the global verify-all permission,
            // and it uses the same student and campus presets as refund.
            if(Permission("School_Refund_VerifyAll",""))
            {
                string _student = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" :  _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid)?"":":"+ student.studentid);
                return View("~/Views/charge/refundall.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }
    }
}
