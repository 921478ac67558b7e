/*
 * Handles the student discount request endpoints, dispatching on the method value to create, list,
 * submit, reject, approve or delete Discount rows, or to render a page when no known method is
 * given. discount serves requests scoped to one campus or student and checks organ-level
 * permissions, while discountall lists every row under the current wkey behind the
 * School_Discount_VerifyAll permission and lets the user whose sid matches the SuperId setting
 * switch the DiscountVerify setting. That setting ties the actions together: when it is the string
 * "true", new rows start in state 0 and submission moves them to state 2 for an approver;
 * otherwise new rows start in state 3 and submission also sets 3. Rejection moves a state 2 row
 * back to 1, from which it may be submitted again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.Log;
using Log = Wlniao.Log;
using Wlniao.Data;
using Wlniao.OAuth;
using System.Data;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {


        /// <summary>
        /// 学员优惠申请
        /// </summary>
        public IActionResult discount()
        {
            // Every branch returns as soon as a check fails, with a JSON object carrying only a
            // message; success responses add result = true, so a missing result flag means the
            // request changed nothing.
            if (method == "set")
            {
                string _organ = GetRequest("organ", "");
                string _student = GetRequest("student", "");
                string _feescale = GetRequest("feescale", "");
                string _mode = GetRequest("mode", "");
                string _quotiety = GetRequest("quotiety", "");
                string _reasons = GetRequest("reasons", "");
                // value receives the parsed quotiety for the range checks below, while the stored
                // quotiety is converted again separately through Wlniao.Convert.
                double value = 0;
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                if (string.IsNullOrEmpty(_feescale))
                {
                    return Json(new { message = "缴费项目未选择，请选择" });
                }
                if (string.IsNullOrEmpty(_mode))
                {
                    return Json(new { message = "优惠方式未选择，请选择" });
                }
                // TryParse fails on empty or non-numeric text, so a quotiety is required whatever
                // mode is chosen.
                if (double.TryParse(_quotiety, out value) == false)
                {
                    return Json(new { message = "金额格式不对" });
                }
                if (string.IsNullOrEmpty(_reasons))
                {
                    return Json(new { message = "申请原因未填写，请填写" });
                }
                // The editor right is checked here against the requested organ and again below
                // against the student's own organ, so the caller needs it on both before anything
                // is written.
                if (PermissionOrgan(_organ, "School_Discount_Editor", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // The student lookup is limited to the current wkey, so an id belonging to another
                // wkey finds nothing; a student whose name is empty is also refused.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (stu == null || string.IsNullOrEmpty(stu.name))
                {
                    return Json(new { message = "提交失败，要编辑的记录无效" });
                }
                if (PermissionOrgan(stu.organ, "School_Discount_Editor", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // organ, studentid and studentname are copied from the student row rather than
                // from the request, so the saved record follows the student's current campus;
                // state starts at 3 and may be lowered to 0 below.
                var _row = new Models.Discount
                {
                    id = Models.MyContext.NewId(),
                    wkey = _wkey,
                    organ = stu.organ,
                    student = _student,
                    studentid = stu.studentid,
                    studentname = stu.name,
                    create = Wlniao.DateTools.GetUnix(),
                    state = 3,
                    createsid = _sid
                };

                _row.reasons = _reasons;
                _row.feescale = _feescale;
                _row.mode = Wlniao.Convert.ToInt(_mode);
                _row.quotiety = Wlniao.Convert.ToDouble(_quotiety);
                // times starts at 1; the delete branches refuse any row whose times has dropped
                // below 1.
                _row.times = 1;
                // Only the exact string "true" turns verification on; any other value, including
                // the empty default, leaves state 3, so the new row needs no submission.
                if (icommon.Setting("DiscountVerify", "") == "true")
                {
                    _row.state = 0;
                }
                // The fee scale must belong to the student's organ, not merely the requested one,
                // and have a state of at least 1.
                var feescale = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == _row.organ && a.id == _row.feescale).FirstOrDefault();
                if (feescale == null || feescale.state < 1)
                {
                    return Json(new { message = "您选择的收费项目无效，请重新选择" });
                }
                // For mode 0 the value must lie in [0, 1): 0.8 is accepted, while 1 and 1.2 are
                // refused.
                if (_row.mode == 0)//减折
                {
                    if (value < 0 || value >= 1)
                    {
                        return Json(new { message = "您填写的折扣无效" });
                    }
                }
                // For mode 1 the value must be below the fee scale's price: with a price of 300,
                // 299.5 is accepted and 300 is refused.
                if (_row.mode == 1)//优惠价
                {
                    if (value < 0 || value >= feescale.price)
                    {
                        return Json(new { message = "您填写的优惠价格无效" });
                    }
                }

                // The fee scale name is stored on the row so the listings can show it without
                // reading FeeScale again.
                _row.feescalename = feescale.name;
                db.Add(_row);
                // SaveChanges returns the number of affected rows; zero means nothing was written
                // and the failure message is returned.
                if (db.SaveChanges() > 0)
                {
                    // After a successful save the student's organ is written to the select_organ
                    // cookie.
                    Response.Cookies.Append("select_organ", _row.organ);
                    return Json(new { result = true, message = "提交成功，优惠申请已添加，请尽快提交审核" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                // key is matched as a substring of either the student name or the reasons text.
                string _key = GetRequest("key", "");
                string _term = GetRequest("term", "");
                string _school = GetRequest("school", "");
                string _student = GetRequest("student", "");
                var _page = new Pager<object>();
                _page.index = GetRequestInt("page");
                _page.size = GetRequestInt("rows");
                // At least one of student or school is required, and the list permission is
                // checked against the organ that ListOrgan derives from the two.
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_school))
                {
                    _page.message = "请选择需要管理的校园";
                }
                else if (!PermissionOrgan(ListOrgan(_school, _student), "School_Discount", _sid))
                {
                    _page.message = "您暂无进行当前操作的权限";
                }
                else
                {
                    try
                    {
                        // The predicate starts with the wkey match, and each And call narrows it
                        // further, so filters combine rather than replace one another.
                        Expression<Func<Models.Discount, bool>> exp = c => c.wkey == _wkey;
                        if (!string.IsNullOrEmpty(_student))
                        {
                            exp = exp.And(c => c.student == _student);
                        }
                        if (!string.IsNullOrEmpty(_school))
                        {
                            exp = exp.And(c => c.organ == _school);
                        }
                        if (!string.IsNullOrEmpty(_key))
                        {
                            exp = exp.And(c => c.studentname.Contains(_key) || c.reasons.Contains(_key));
                        }

                        // The total is counted with the same predicate before paging, so it
                        // reflects every matching row and not just the current page.
                        _page.total = db.Discount.Where(exp).Count();
                        _page.rows = new List<object>();
                        // Rows come newest first; page 3 with 20 rows skips 40 and takes the next
                        // 20.
                        var list = db.Discount.Where(exp).OrderByDescending(c => c.create).Skip((_page.index - 1) * _page.size).Take(_page.size).ToList();
                        foreach (var row in list)
                        {
                            string mode = "";
                            string msg = "";
                            // Stored values are turned into display text: a mode 0 quotiety of
                            // 0.85 becomes "8.5折", modes 1 and 2 show two decimals followed by
                            // "元", and any other mode leaves both mode and quotiety blank.
                            if (row.mode == 0)
                            {
                                mode = "打折";
                                msg = (row.quotiety * 10).ToString("F1") + "折";
                            }
                            else if (row.mode == 1)
                            {
                                mode = "优惠价";
                                msg = row.quotiety.ToString("F2") + "元";
                            }
                            else if (row.mode == 2)
                            {
                                mode = "减免";
                                msg = row.quotiety.ToString("F2") + "元";
                            }
                            _page.rows.Add(new
                            {
                                key = row.id,
                                student = row.student,
                                studentname = row.studentname,
                                feescale = row.feescale,
                                feescalename = row.feescalename,
                                mode = mode,
                                quotiety = msg,
                                reasons = row.reasons,
                                state = row.state,
                                date = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure during the query or the paging is logged and returned as the
                        // pager's message rather than as an error response, and rows may already
                        // be partly filled.
                        Log.Loger.Error(ex.Message);
                        _page.message = ex.Message;
                    }
                }
                return Json(_page);
            }
            else if (method == "sendto")
            {
                string _id = GetRequest("id", "");
                // The row is found by id alone; whether the caller may act on it then rests on the
                // organ permission check that follows.
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                // Only rows whose state is 1 or lower can be submitted; rows already at 2 or 3 are
                // refused.
                if (row == null || row.state > 1)
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Editor", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // The setting is read again at submission time, so a state 0 row created while
                // verification was on goes straight to state 3 if verification has since been
                // turned off.
                if (icommon.Setting("DiscountVerify", "") == "true")
                {
                    row.state = 2;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, message = "送审成功，请等候相关人员审核" });
                    }
                }
                else
                {
                    row.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, message = "送审成功，申请已自动审核" });
                    }
                }
                // Reached when SaveChanges reports zero rows in either branch.
                return Json(new { message = "提交失败，记录未送审" });
            }
            else if (method == "reback")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                // Rejection is allowed only from state 2 and needs the verify right, not the
                // editor right used for submission.
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Verify", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // State 1 satisfies the sendto check, so a rejected row can be edited and
                // submitted again.
                row.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "优惠申请驳回成功" });
                }
                return Json(new { message = "驳回失败，请稍后在重新操作" });
            }
            else if (method == "verify")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Verify", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Approval sets state 3, the same state a new row gets when verification is off.
                row.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "优惠申请审核成功" });
                }
                return Json(new { message = "审核失败，请稍后在重新操作" });
            }
            else if (method == "delete")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                // The usage check comes before the permission check, so a row with times below 1
                // is refused whatever the caller's rights.
                if (row.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Delete", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // No state is checked before removal, so a row in any state can be deleted as long
                // as times is at least 1 and the delete right is held.
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "提交成功，记录已删除" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else
            {
                // With no recognised method, the page is rendered for users holding the
                // School_Discount permission.
                if (Permission("School_Discount", ""))
                {
                    string _student = GetRequest("student", "");
                    // An empty or unknown student id gives a null user, so the page falls back to
                    // the organ query value and blank student fields.
                    var user = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                    ViewBag.Organ = user == null ? GetRequest("organ", "") : user.organ;
                    ViewBag.Student = user == null ? "" : _student;
                    ViewBag.StudentName = user == null ? "" : user.name;
                    // A name N with student id 1001 gives "N:1001"; with a null or empty student
                    // id only the name is shown.
                    ViewBag.StudentShow = user == null ? "" : user.name + (user.studentid == null || string.IsNullOrEmpty(user.studentid) ? "" : (":" + user.studentid));
                    return View("~/Views/charge/discount.cshtml");
                }
                else
                {
                    return NoPermission(false);
                }
            }
        }


        /// <summary>
        /// 全部学员优惠申请管理
        /// </summary>
        public IActionResult discountall()
        {
            // This list has no school or student filter: it covers every row under the current
            // wkey, guarded by School_Discount_VerifyAll instead of organ permissions.
            if (method == "pager")
            {
                string _key = GetRequest("key", "");
                var _page = new Pager<object>();
                _page.index = GetRequestInt("page");
                _page.size = GetRequestInt("rows");
                // Without the permission the pager is returned at once, carrying only the message
                // and no rows.
                if (!Permission("School_Discount_VerifyAll", ""))
                {
                    _page.message = "您暂无进行当前操作的权限";
                    return Json(_page);
                }
                try
                {
                    Expression<Func<Models.Discount, bool>> exp = c => c.wkey == _wkey;
                    if (!string.IsNullOrEmpty(_key))
                    {
                        exp = exp.And(c => c.studentname.Contains(_key) || c.reasons.Contains(_key));
                    }
                    _page.total = db.Discount.Where(exp).Count();
                    _page.rows = new List<object>();
                    var list = db.Discount.Where(exp).OrderByDescending(c => c.create).Skip((_page.index - 1) * _page.size).Take(_page.size).ToList();
                    foreach (var row in list)
                    {
                        string mode = "";
                        string msg = "";
                        if (row.mode == 0)
                        {
                            mode = "打折";
                            msg = (row.quotiety * 10).ToString("F1") + "折";
                        }
                        else if (row.mode == 1)
                        {
                            mode = "优惠价";
                            msg = row.quotiety.ToString("F2") + "元";
                        }
                        else if (row.mode == 2)
                        {
                            mode = "减免";
                            msg = row.quotiety.ToString("F2") + "元";
                        }
                        _page.rows.Add(new
                        {
                            key = row.id,
                            organ = Wlniao.i.Organ.GetName(icommon, row.organ),
                            student = row.student,
                            studentname = row.studentname,
                            feescale = row.feescale,
                            feescalename = row.feescalename,
                            mode = mode,
                            quotiety = msg,
                            reasons = row.reasons,
                            state = row.state,
                            date = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.Loger.Error(ex.Message);
                    _page.message = ex.Message;
                }
                return Json(_page);
            }
            else if (method == "stop")
            {
                // Only the sid stored in the SuperId setting may toggle verification; changing it
                // affects later creates and submissions, not the state of existing rows.
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    // Writing "false" means new rows start in state 3 and submissions jump
                    // straight to 3.
                    icommon.SetSetting("DiscountVerify", "false");
                    return Json(new { result = true });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "open")
            {
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    // Writing "true" makes new rows start in state 0 and submissions wait in state
                    // 2 for approval.
                    icommon.SetSetting("DiscountVerify", "true");
                    return Json(new { result = true });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "sendto")
            {
                // These submit, reject, approve and delete branches follow the same state rules as
                // those in discount, so a change to the rules has to be made in both actions.
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null || row.state > 1)
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Editor", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                if (icommon.Setting("DiscountVerify", "") == "true")
                {
                    row.state = 2;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, message = "送审成功，请等候相关人员审核" });
                    }
                }
                else
                {
                    row.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, message = "送审成功，申请已自动审核" });
                    }
                }
                return Json(new { message = "提交失败，记录未送审" });
            }
            else if (method == "reback")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Verify", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                row.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "优惠申请驳回成功" });
                }
                return Json(new { message = "驳回失败，请稍后在重新操作" });
            }
            else if (method == "verify")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Verify", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                row.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "优惠申请审核成功" });
                }
                return Json(new { message = "审核失败，请稍后在重新操作" });
            }
            else if (method == "delete")
            {
                string _id = GetRequest("id", "");
                Models.Discount row = db.Discount.Where(a => a.id == _id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                if (row.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                if (PermissionOrgan(row.organ, "School_Discount_Delete", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, message = "提交成功，记录已删除" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else
            {
                if (Permission("School_Discount_VerifyAll", ""))
                {
                    string _student = GetRequest("student", "");
                    var user = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                    ViewBag.Organ = user == null ? GetRequest("organ", "") : user.organ;
                    ViewBag.Student = user == null ? "" : _student;
                    ViewBag.StudentName = user == null ? "" : user.name;
                    ViewBag.StudentShow = user == null ? "" : user.name + (user.studentid == null || string.IsNullOrEmpty(user.studentid) ? "" : (":" + user.studentid));
                    // Passes the current verification switch to the page as a boolean, true only
                    // when the setting is exactly "true".
                    ViewBag.DiscountVerify = icommon.Setting("DiscountVerify", "") == "true";
                    return View("~/Views/charge/discountall.cshtml");
                }
                else
                {
                    return NoPermission(false);
                }
            }
        }


    }
}
