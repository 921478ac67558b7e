/*
 * Runs a parent-facing mobile fee portal: choosing a bound student, listing and viewing that
 * student's fee orders, creating prepayment (retainer) orders and opening an in-app payment page.
 * OnActionExecuting runs before each action and fills shared state: a user-agent tag, the student
 * id decrypted from the "student" cookie into _student, and the "do" query value into method,
 * which each action checks to choose between JSON and a rendered page. The student cookie is
 * written by orderlist and student with AES under "student" plus icommon.wKey, and read back with
 * the same key. Fee orders and retainer records get payment records through Pay.ToPay, whose id
 * forms the /wx/pay/{id} link that pay renders and later polls with do=check.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Wlniao;
using Wlniao.Data;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.Serialization;
using Wlniao.i;
using Models;
namespace App.Controllers
{
    /// <summary>
    /// Session id, tenant key (_wkey), icommon, method, errorMsg and the request helpers come from
    /// the base controller and are used throughout.
    /// </summary>
    public class wxController : Wlniao.i.ucController
    {
        /// <summary>
        /// Selected student id for this request; stays empty when there is no session id or no
        /// student cookie, and student sets it when it picks a default.
        /// </summary>
        protected string _student = "";
        /// <summary>
        /// One context per controller instance, shared by every query in an action; changes reach
        /// the database only where SaveChanges is called.
        /// </summary>
        protected MyContext db = new MyContext();
        /// <summary>
        /// The base call comes first; the inherited _ucenter and _sid are read only after it.
        /// </summary>
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            ViewBag.UCenter = _ucenter;
            if (!string.IsNullOrEmpty(_sid))
            {
                // The value only changes when the hour changes.
                ViewBag.ResVersion = Wlniao.DateTools.Format("yyMMddHH");
                // Only WeChat and Alipay user agents get a tag; any other browser leaves
                // ViewBag.UserAgent unset.
                if (UserAgent.Contains("MicroMessenger"))
                {
                    ViewBag.UserAgent = "weixin";
                }
                else if (UserAgent.Contains("Alipay"))
                {
                    ViewBag.UserAgent = "alipay";
                }
                if (Request.Cookies.ContainsKey("student"))
                {
                    // Decrypted with key "student" plus icommon.wKey, the same key used wherever
                    // this cookie is written.
                    _student = Wlniao.Encryptor.AesDecrypt(Request.Cookies["student"].ToString(), "student" + icommon.wKey, "");
                }
            }
            // A missing "do" value yields an empty string, which sends each action to its default
            // branch.
            method = Request.Query.ContainsKey("do") ? Request.Query["do"].ToString() : "";
        }
        [Wlniao.Mvc.NoLogin]
        public IActionResult ajax()
        {
            // Only do=logout acts; any other value reports failure and leaves the cookies alone.
            if(method == "logout")
            {
                Response.Cookies.Delete("wxsid");
                Response.Cookies.Delete("session");
                // Removing the student cookie too means the next session starts with no student
                // selected.
                Response.Cookies.Delete("student");
                return Json(new { success = true });
            }
            return Json(new { success = false });
        }
        [Wlniao.Mvc.NoLogin]
        public IActionResult index()
        {
            // The tick count makes the URL differ on each render; back=clear is passed along as
            // is.
            ViewBag.UCenter = _ucenter + "?back=clear&r=" + DateTime.Now.Ticks.ToString();
            ViewBag.OrganName = icommon.Setting("OrganName", "");
            return View();
        }
        public IActionResult orderlist()
        {
            // With do=list this returns one page of the selected student's fee orders as JSON;
            // otherwise it renders the page after making sure a student is selected.
            if (method == "list")
            {
                // page and rows are used as given: page 1 with rows 10 skips 0 and takes 10, page
                // 3 with rows 10 skips 20.
                Pager<object> result = new Pager<object> { index = GetRequestInt("page"), size = GetRequestInt("rows"), rows = new List<object>() };
                // Without a selected student the empty page is returned with a message and no
                // query runs.
                if (string.IsNullOrEmpty(_student))
                {
                    result.message = "暂未绑定或选择学员信息";
                    return Json(result);
                }
                try
                {
                    // A state below zero applies no ispay filter; zero or above keeps only orders
                    // whose ispay equals it.
                    int state = GetRequestInt("state");
                    // Every query below is scoped to the tenant key and the student taken from the
                    // cookie.
                    Expression<Func<FeeOrder, bool>> sy = c => c.wkey == _wkey && c.student == _student;
                    if (state >= 0)
                    {
                        // The combined predicate is reused so the count and the page query filter
                        // identically.
                        sy = Wlniao.ExpressionExtend.And<FeeOrder>(sy, c => c.ispay == state);
                    }

                    // total counts the whole filtered set before paging is applied.
                    result.total = db.FeeOrder.Where(sy).Count();
                    // Lower ispay sorts first, so unpaid orders (0) come before paid ones, newest
                    // first within each group; the fixed order keeps pages consistent between
                    // requests.
                    var list = db.FeeOrder.Where(sy).OrderBy(c => c.ispay).ThenByDescending(c => c.create).Skip((result.index - 1) * result.size).Take(result.size).ToList();
                    foreach (var row in list)
                    {
                        string statetext = "";
                        string color = "";
                        string tiptext = "";
                        // The creation date is the default; paid orders replace it with the
                        // payment date below.
                        string time = Wlniao.DateTools.FormatUnix(row.create, "yyyy-MM-dd");
                        if (row.ispay > 0)
                        {
                            statetext = "已支付";
                            color = "#4caf50";
                            // The payment is looked up by the order's payid; when none is found
                            // tiptext stays empty and the date is cleared.
                            var _Pay = db.Pay.Where(a => a.wkey == _wkey && a.id == row.payid).FirstOrDefault();
                            if (_Pay != null)
                            {
                                // Codes 1 to 6 map to payment-method labels; any other code gets
                                // the generic label.
                                switch (_Pay.payway)
                                {
                                    case 1: tiptext = "现金付款"; break;
                                    case 2: tiptext = "刷卡交易"; break;
                                    case 3: tiptext = "微信支付"; break;
                                    case 4: tiptext = "支付宝付款"; break;
                                    case 5: tiptext = "转账代扣"; break;
                                    case 6: tiptext = "预缴抵扣"; break;
                                    default: tiptext = "其他"; break;
                                }
                            }
                            // A missing payment or a paytime of 0 gives an empty date rather than
                            // the creation date.
                            time = _Pay == null || _Pay.paytime == 0 ? "" : Wlniao.DateTools.FormatUnix(_Pay.paytime, "yyyy-MM-dd");
                        }
                        else
                        {
                            statetext = "待支付";
                            color = "#2ab6f5";
                            // Unpaid orders with a discount show the full price as a hint:
                            // fullprice 300 and discount 50 shows 300.00 here while amount shows
                            // 250.00.
                            if (row.discount > 0)
                            {
                                tiptext = "原价：" + row.fullprice.ToString("F2");
                            }
                        }
                        // The student is loaded per row, one more query per order besides the
                        // payment lookup.
                        var _Student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                        result.rows.Add(new
                        {
                            id = row.id,
                            student = row.student,
                            studentid = _Student.studentid,
                            studentname = _Student.name,
                            amount = (row.fullprice - row.discount).ToString("F2"),
                            title = row.content,
                            paid = row.ispay == 0 ? "" : row.paid.ToString("F2"),
                            ispay = row.ispay,
                            payid = row.payid,
                            tiptext = tiptext,
                            statetext = statetext,
                            color = color,
                            time = time,
                            date = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                        });
                    }

                }
                catch (Exception ex)
                {
                    // The message goes back inside the pager, together with any rows added before
                    // the failure.
                    Loger.Error(ex.Message);
                    result.message = ex.Message;
                }
                return Json(result);
            }
            else
            {
                // With no student selected, a parent bound to exactly one student gets it chosen
                // automatically; zero or several bindings go to the chooser page.
                if (string.IsNullOrEmpty(_student))
                {
                    var ids = db.Parent.Where(a => a.wkey == _wkey && a.sid == _sid).OrderBy(a=>a.bindtime).Select(a => a.student).ToArray();
                    if (ids.Length == 1)
                    {
                        // The cookie is only set on the response, so _student stays empty for this
                        // request; later requests carry the choice.
                        Response.Cookies.Append("student", Wlniao.Encryptor.AesEncrypt(ids[0], "student" + icommon.wKey, ""));
                    }
                    else
                    {
                        return Redirect("/wx/student");
                    }
                }
                return View();
            }
        }
        /// <summary>
        /// Shows one fee order with its payment state and detail lines; the id parameter falls back
        /// to the id query value.
        /// </summary>
        public IActionResult orderview(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                id = GetRequest("id", "");
            }
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未选择要查看的缴费清单";
            }
            else {
                var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                List<FeeOrderDetail> FeeOrderDetails;
                // The order must exist under the tenant key and belong to the selected student,
                // or, when none is selected, to any student bound to this session.
                if (row == null || (!string.IsNullOrEmpty(_student) ? row.student != _student : !db.Parent.Any(a => a.wkey == _wkey && a.sid == _sid && a.student == row.student)))
                {
                    errorMsg = "缴费清单无效";
                }
                else
                {
                    string statetext = "";
                    string color = "";
                    string paywayname = "";
                    string paybtnurl = "";
                    // The payment is found by its source (feeorder plus the order id), not by the
                    // order's payid as in orderlist.
                    var _Pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (_Pay != null)
                    {
                        // If either side still looks unpaid, PayCheck refreshes the status and the
                        // order is read again through a new context, so the reread is not served
                        // from the entity already tracked by db.
                        if (_Pay.paytime == 0 || row.ispay == 0)
                        {
                            _Pay.PayCheck(icommon);
                            row = new MyContext().FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                        }
                    }
                    if (row.ispay > 0)
                    {
                        statetext = "已支付";
                        color = "#4caf50";
                        if (_Pay != null)
                        {
                            // Codes 1 to 7 get a label; any other code leaves paywayname empty,
                            // unlike orderlist, which falls back to a generic label.
                            switch (_Pay.payway)
                            {
                                case 1: paywayname = "现金付款"; break;
                                case 2: paywayname = "刷卡交易"; break;
                                case 3: paywayname = "微信支付"; break;
                                case 4: paywayname = "支付宝付款"; break;
                                case 5: paywayname = "转账代扣"; break;
                                case 6: paywayname = "预缴抵扣"; break;
                                case 7: paywayname = "其他"; break;
                            }
                        }
                    }
                    else
                    {
                        statetext = "待支付";
                        color = "#2ab6f5";
                        // Unpaid with no payment record: one is created through Pay.ToPay, and if
                        // that fails the pay button URL stays empty.
                        if (_Pay == null)
                        {
                            var _PayResult = Pay.ToPay(row.wkey, "feeorder", row.id, icommon);
                            if (_PayResult.success)
                            {
                                _Pay = _PayResult.data;
                                paybtnurl = ("/wx/pay/" + _Pay.id);
                            }
                        }
                        else
                        {
                            paybtnurl = ("/wx/pay/" + _Pay.id);
                        }
                    }
                    var _Student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                    // Amount due is fullprice minus discount with two decimals.
                    ViewBag.Amount = (row.fullprice - row.discount).ToString("F2");
                    ViewBag.Discount = row.discount > 0 ? "已优惠 " + row.discount.ToString("F2") + " 元" : "";
                    ViewBag.Payway = paywayname;
                    ViewBag.Step = statetext;
                    ViewBag.Color = color;
                    ViewBag.Student = row.student;
                    ViewBag.StudentId = _Student.studentid;
                    ViewBag.StudentName = _Student.name;
                    ViewBag.WePayUrl = paybtnurl;
                    ViewBag.OrganName = Wlniao.i.Organ.GetFullName(icommon, row.organ);
                    ViewBag.Create = Wlniao.DateTools.FormatUnix(row.create, "yyyy-MM-dd HH:mm:ss");
                }

                // Runs after either outcome of the ownership check; lines come by tenant key and
                // requested id, highest count first, then by fee scale.
                FeeOrderDetails = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == id).OrderByDescending(a=>a.count).ThenBy(a=>a.feescale).ToList();
                if (FeeOrderDetails.Count > 0)
                {
                    var html = "";
                    foreach (var detail in FeeOrderDetails)
                    {
                        string periodtext = "";
                        // Both dates must be 10-character strings; the first 7 characters are
                        // compared as year and month, so begin and end in the same yyyy-MM give
                        // one month label, different months give a range, and identical dates show
                        // the date itself.
                        if (detail.begintime.Length == 10 && detail.endtime.Length == 10)
                        {
                            if (detail.begintime == detail.endtime)
                            {
                                periodtext = detail.begintime;
                            }
                            else
                            {
                                if (detail.begintime.Substring(0, 7) == detail.endtime.Substring(0, 7))
                                {
                                    periodtext = detail.begintime.Substring(0, 7) + "月";
                                }
                                else
                                {
                                    periodtext = detail.begintime.Substring(0, 7) + "月 至 " + detail.endtime.Substring(0, 7) + "月";
                                }
                            }
                        }
                        html += "<tr>";
                        html += "  <td align=\"left\"><span class=\"right\">" + detail.price.ToString("F2") + "</span>" + detail.feescalename + "</td>";
                        // Whole counts lose their decimals: 2.00 shows as 2, while 1.50 stays
                        // 1.50.
                        html += "  <td>" + detail.count.ToString("F2").Replace(".00", "") + "</td>";
                        html += "  <td></td>";
                        html += "  <td align=\"right\">" + detail.amount.ToString("F2") + "</td>";
                        html += "</tr>";
                        html += "<tr>";
                        html += "  <td colspan=\"2\" align=\"left\">" + periodtext + "</td>";
                        // The remark only appears on lines that carry a discount.
                        html += "  <td colspan=\"2\" align=\"right\">" + (detail.discount > 0 ? detail.remark : "") + "</td>";
                        html += "</tr>";
                    }
                    ViewBag.HtmlList = html;
                }
                else
                {
                    // An order with no detail lines is reported as a load failure.
                    errorMsg = "订单详情加载失败";
                }
            }
            return View();
        }
        public IActionResult student()
        {
            // do=select switches the selected student after checking the binding; otherwise the
            // chooser renders, after first binding any students whose phone numbers match the
            // user's mobile.
            if (method == "select")
            {
                // Only a student bound to this session id under the tenant key may be selected.
                if (!db.Parent.Any(a => a.wkey == _wkey && a.sid == _sid && a.student == GetRequest("student", "")))
                {
                    return Json(new { success = false, message = "所选学员未绑定您的账号" });
                }
                Response.Cookies.Append("student", Wlniao.Encryptor.AesEncrypt(GetRequest("student", ""), "student" + icommon.wKey, ""));
                return Json(new { success = true });
            }
            else
            {
                try
                {
                    var StudentIdLabel = icommon.GetLabel("studentid", "学号");
                    var Parents = db.Parent.Where(a => a.wkey == _wkey && a.sid == _sid).OrderBy(a => a.bindtime).ToList();
                    var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                    if(user != null && !string.IsNullOrEmpty(user.mobile))
                    {
                        // Students already bound are excluded, so only new phone matches are
                        // processed; deleted students (del not 0) are ignored.
                        var studentIds = Parents.Select(a => a.student).Distinct().ToArray();
                        foreach (var row in db.Student.Where(a => a.wkey == _wkey && a.del == 0 && !studentIds.Contains(a.id) && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToList())
                        {
                            // An existing binding gets a fresh bind time, otherwise a new one is
                            // added; either way it joins the list shown below.
                            var Parent = db.Parent.Where(a => a.wkey == _wkey && a.sid == user.sid && a.student == row.id).FirstOrDefault();
                            if (Parent == null)
                            {
                                Parent = new Parent { wkey = _wkey, id = Models.MyContext.NewId(), bindtime = Wlniao.DateTools.GetUnix() };
                                Parent.sid = user.sid;
                                Parent.student = row.id;
                                Parent.organ = row.organ;
                                db.Add(Parent);
                            }else
                            {
                                Parent.bindtime = Wlniao.DateTools.GetUnix();
                                db.Update(Parent);
                            }
                            Parents.Add(Parent);
                        }
                        // One SaveChanges writes all new and updated bindings together.
                        db.SaveChanges();
                    }
                    
                    if (Parents.Count > 0)
                    {
                        var html = "";
                        foreach (var row in Parents)
                        {
                            // Bindings whose student is missing or deleted are skipped.
                            var Student = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && a.id == row.student).FirstOrDefault();
                            if(Student != null)
                            {
                                var Classes = string.IsNullOrEmpty(Student.classes) ? null : db.Classes.Where(a => a.wkey == row.wkey && a.id == Student.classes).FirstOrDefault();
                                var avatar = string.IsNullOrEmpty(Student.avatar) ? Program.avatar : Student.avatar;
                                // The selected student, or the first listed one when none is
                                // selected, fills the header fields; other students become
                                // clickable cards.
                                if(string.IsNullOrEmpty(_student) || _student == Student.id)
                                {
                                    if (string.IsNullOrEmpty(_student))
                                    {
                                        _student = Student.id;
                                        // Picking a default also writes the cookie, so later
                                        // requests keep the same choice.
                                        Response.Cookies.Append("student", Wlniao.Encryptor.AesEncrypt(_student, "student" + icommon.wKey, ""));
                                    }
                                    ViewBag.Avatar = avatar;
                                    ViewBag.Student = Student.id;
                                    ViewBag.StudentName = Student.name;
                                    ViewBag.StudentId = StudentIdLabel + "：" + Student.studentid;
                                    ViewBag.SchoolName = Wlniao.i.Organ.GetName(icommon, Student.organ);
                                    ViewBag.GradeName = Classes == null || string.IsNullOrEmpty(Classes.grade) ? "" : Wlniao.i.Enum.GetName(icommon, Classes.grade);
                                    ViewBag.ClassName = Classes == null || string.IsNullOrEmpty(Classes.name) ? "" : Classes.name;
                                    // Balance sums the amounts of paid retainer records (ispay 1)
                                    // for this student.
                                    ViewBag.Balance = db.RetainerFee.Where(a => a.wkey == _wkey && a.student == Student.id && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                                }
                                else
                                {
                                    html += "<div class=\"student\" onclick=\"Select('" + Student.id + "')\">";
                                    html += "  <div class=\"avatar\"><img src=\"" + avatar + "\" /></div>";
                                    html += "  <div>";
                                    html += "      <h3>" + Student.name + "<em>" + StudentIdLabel + "：" + Student.studentid + "</em></h3>";
                                    html += "      <p>" + Wlniao.i.Organ.GetName(icommon, Student.organ) + ((Classes == null || string.IsNullOrEmpty(Classes.name)) ? "" : Classes.name) + "</p>";
                                    html += "  </div>";
                                    html += "</div>";
                                }
                            }
                        }
                        ViewBag.HtmlList = html;
                        ViewBag.OrganName = icommon.Setting("OrganName", "");
                        ViewBag.iHostDomain = icommon.Host;
                    }
                    else
                    {
                        ViewBag.HtmlList = "<div style=\"padding:12rem 6rem 6rem 6rem;color:#999999;font-size:0.8rem;text-align:center;\">暂无绑定的学员信息</div>";
                    }

                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                }
                return View();
            }
        }
        public IActionResult recharge()
        {
            // do=recharge validates the amount, stores an unpaid retainer record and creates its
            // payment; otherwise the form renders once a student is selected.
            if (method == "recharge")
            {
                // Checks run in order: student selected, amount present, numeric, above zero;
                // "abc" fails the parse and "-5" fails the last check.
                double number = 0;
                string amount = GetRequest("amount", "");
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                if (string.IsNullOrEmpty(amount))
                {
                    return Json(new { message = "充值金额未填写，请填写" });
                }
                if (!double.TryParse(amount, out number))
                {
                    return Json(new { message = "充值金额格式错误，请修改" });
                }
                if (number <= 0)
                {
                    return Json(new { message = "充值金额必须大于零" });

                }
                // The student must exist under the tenant key and have a name.
                var row = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (row == null || string.IsNullOrEmpty(row.name))
                {
                    return Json(new { message = "提交失败，要编辑的记录无效" });
                }
                // The record starts unpaid with paytime 0 and no payment id; the balance in
                // student counts it only once ispay becomes 1.
                var _Ret = new RetainerFee
                {
                    id = MyContext.NewId(),
                    wkey = _wkey,
                    organ = row.organ,
                    student = _student,
                    create = Wlniao.DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = ""
                };
                _Ret.type = 1;
                _Ret.amount = number;
                _Ret.remarks = "家长微信充值";
                db.Add(_Ret);
                // The payment is created only after the save, since ToPay is given the saved
                // record's id; if the save or ToPay fails, the generic failure message is
                // returned.
                if (db.SaveChanges() > 0)
                {
                    var _PayResult = Pay.ToPay(_wkey, "retainer", _Ret.id, icommon);
                    if (_PayResult.success)
                    {
                        return Json(new { success = true, message = "预缴订单已生成，请尽快支付", data = "/wx/pay/" + _PayResult.data.id });
                    };
                }
                return Json(new { message = "充值订单生成失败，请稍后再试" });
            }
            else
            {
                if (string.IsNullOrEmpty(_student))
                {
                    return Redirect("/wx/student");
                }
                return View();
            }
        }
        [Microsoft.AspNetCore.Mvc.Route("wx/pay/{payid}")]
        public IActionResult pay(string payid)
        {
            // do=check polls the payment status and returns where to go next; otherwise the in-app
            // payment parameters are built for the view.
            if (method == "check")
            {
                var _Pay = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
                if (_Pay == null)
                {
                    return Json(new { success = false, message = "要支付的订单无效" });
                }
                // The check uses an instance built from the payment's own tenant key; a paytime
                // above zero counts as paid.
                _Pay.PayCheck(iCommon.CreateByWKey(_Pay.wkey));
                if (_Pay.paytime > 0)
                {
                    // The next page depends on the payment source: a fee order goes to its view, a
                    // retainer to the student page, anything else to the portal root.
                    if(_Pay.from == "feeorder")
                    {
                        return Json(new { success = true, data = "/wx/orderview?id=" + _Pay.fromid });
                    }
                    else if(_Pay.from == "retainer")
                    {
                        return Json(new { success = true, data = "/wx/student" });
                    }
                    else
                    {
                        return Json(new { success = true, data = "/wx" });
                    }
                }
                else
                {
                    return Json(new { success = false, message = "订单暂未支付，请稍后再查询" });
                }
            }
            if (UserAgent.Contains("MicroMessenger"))
            {
                ViewBag.UserAgent = "weixin";
            }
            if (string.IsNullOrEmpty(payid))
            {
                errorMsg = "payid missing";
                return Content("wepay");
            }
            else
            {
                var toolkitId = GetRequest("toolkitId", "");
                // Inside WeChat without toolkitId the browser goes through a base-scope OAuth
                // redirect that returns to this same pay page; the toolkitId it brings back is
                // then passed on as the payer's OpenId.
                if ((ViewBag.UserAgent == "weixin" && string.IsNullOrEmpty(toolkitId)))
                {
                    return Redirect("https://openapi.wlniao.com/wx/auth?scope=snsapi_base&redirect_uri=" + Wlniao.Text.StringUtil.UrlEncode("http://" + Request.Host.Host + "/wx/pay/" + payid));
                }
                else if (string.IsNullOrEmpty(toolkitId))
                {
                    // Outside WeChat with no toolkitId the payment cannot be built.
                    errorMsg = "请在微信内访问此页面";
                    return Content("wepay");
                }
                var _Pay = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
                if (_Pay == null)
                {
                    errorMsg = "要支付的订单无效";
                    return View();
                }
                else
                {
                    // Loopback ::1 and one fixed address are replaced by GetIP; otherwise the
                    // first x-forwarded-for entry, cut at the first comma or colon, is preferred
                    // when non-empty.
                    string ip = Request.HttpContext.Connection.RemoteIpAddress.ToString();
                    if (ip == "::1" || ip == "192.168.1.1")
                    {
                        ip = Wlniao.OpenApi.Tool.GetIP();
                    }
                    else if (Request.Headers.ContainsKey("x-forwarded-for"))
                    {
                        string _ip = Request.Headers["x-forwarded-for"].ToString().Split(new char[] { ',', ':' })[0];
                        if (!string.IsNullOrEmpty(_ip))
                        {
                            ip = _ip;
                        }
                    }
                    // The notify base is Program.iAppUrl when set; otherwise the app host with any
                    // query string and trailing slashes removed, so host/app/?x=1 becomes
                    // host/app.
                    var url = Program.iAppUrl;
                    if (string.IsNullOrEmpty(Program.iAppUrl))
                    {
                        url = icommon.AppHost(Wlniao.i.iCommon.iApp);
                        if (url.IndexOf('?') > 0)
                        {
                            url = url.Substring(0, url.IndexOf('?'));
                        }
                        url = url.TrimEnd('/');
                    }
                    // The notify URL ends with the local payment id while the payment request
                    // carries _Pay.payid; an empty remark falls back to a default description.
                    var payString = icommon.NewWxMpPay(_Pay.payid, _Pay.amount, string.IsNullOrEmpty(_Pay.remarks) ? "幼儿园在线缴费" : _Pay.remarks, toolkitId, ip, "", url + "/wx_notice/" + payid);
                    ViewBag.JsApi = payString;
                    ViewBag.OpenId = toolkitId;
                    ViewBag.Id = _Pay.id;
                    ViewBag.PayId = _Pay.payid;
                    ViewBag.Amount = _Pay.amount.ToString("F2");
                    ViewBag.Remarks = _Pay.remarks;
                }
                return View();
            }
        }
    }
}
