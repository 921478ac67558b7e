/*
 * Handles an order's payment page and its actions: it loads the order by the requested id within
 * the current _wkey, sends already-paid orders to their ticket, and otherwise branches on method.
 * "confirm" records a manual payment, "check" re-queries payment status, "wx_qrpay" builds a
 * WeChat QR payment, and any other value renders the payment form. confirm and the form need the
 * School_Pay permission; check and wx_qrpay do not test it here. Paths that only set errorMsg fall
 * through to the empty response at the end.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 支付缴费
        /// </summary>
        /// <returns></returns>
        public IActionResult pay()
        {
            var id = GetRequest("id");
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要支付的订单";
            }
            else
            {
                // Filtering on both _wkey and id keeps one tenant's order out of another's reach;
                // no match gives null and the error below.
                var row = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    errorMsg = "要支付的订单无效";
                }
                else
                {
                    // A nonzero paytime marks the order paid, so every action below is skipped and
                    // the caller goes to the ticket view.
                    if (row.paytime > 0)
                    {
                        row.updateFrom(null);
                        return Redirect("/ticket?id=" + row.id);
                    }
                    else
                    {
                        if (method == "confirm")
                        {
                            if (Permission("School_Pay"))
                            {
                                // paytime is tested again after PayCheck, so a payment found there
                                // returns success instead of recording a second manual one.
                                row.PayCheck(icommon);
                                if (row.paytime == 0)
                                {
                                    row.payway = GetRequestInt("payway");                           //支付方式，1微信支付，2现金支付，3校方代缴，4支付宝支付，5POS机，6预缴费用
                                    // A missing or non-numeric payway is taken as 0 or less here;
                                    // that skips recording and leaves the invalid-method message.
                                    if (row.payway > 0)
                                    {
                                        // paytime is set to the current time first, so the cash
                                        // back-dating checks below measure the chosen date against
                                        // now.
                                        row.paytime = Wlniao.DateTools.GetUnix();

                                        row.payee = _sid;
                                        if (row.payway == 1 || row.payway == 2 || row.payway == 5)
                                        {
                                            // Only ways 1, 2 and 5 take the amount the operator
                                            // typed; the other ways leave payamount as it was.
                                            row.payamount = Wlniao.Convert.ToDouble(GetRequest("payamount"));
                                            if (row.payway == 2)
                                            {
                                                var _gPaytime = GetRequest("paytime");
                                                if (!string.IsNullOrEmpty(_gPaytime))
                                                {
                                                    var _nPaytime = Wlniao.DateTools.Format("yyyy-MM-dd");
                                                    // A picked date is fixed at 13:00 of that day. If
                                                    // _nPaytime equals the submitted string, a 13:00
                                                    // later than paytime is still accepted on the line
                                                    // below; a later date that differs from it is
                                                    // rejected.
                                                    var _sPaytime = Wlniao.DateTools.GetUnix(Convert.ToDateTime(_gPaytime + " 13:00:00"));
                                                    if (_sPaytime > row.paytime && _nPaytime != _gPaytime)
                                                    {
                                                        return Json(new Wlniao.ApiResult<string>("您选择的日期无效，不能大于当前日期"));
                                                    }
                                                    else if (_sPaytime < row.paytime - 31 * 24 * 3600)
                                                    {
                                                        return Json(new Wlniao.ApiResult<string>("您选择的日期无效，只能补录一月内的记录"));
                                                    }
                                                    else
                                                    {
                                                        row.paytime = _sPaytime;
                                                    }
                                                }
                                            }
                                        }
                                        else if (row.payway == 6)
                                        {
                                            var sname = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).Select(a => a.name).FirstOrDefault();
                                            // The prepaid balance is the sum of every paid
                                            // RetainerFee entry of the student, top-ups and
                                            // earlier negative deductions alike.
                                            var balance = db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount); ;
                                            if (balance < row.amount)
                                            {
                                                return Json(new Wlniao.ApiResult<string>("预缴费用不足，请先充值或使用其它支付方式"));
                                            }
                                            else
                                            {
                                                // The deduction is stored as a negative paid entry,
                                                // so later sums drop by the order amount; a balance
                                                // of 500 and an amount of 120 give amount -120 and
                                                // balance 380.
                                                db.Add(new Models.RetainerFee() { id = Models.MyContext.NewId(), wkey = _wkey, organ = row.organ, student = row.student, type = 0, amount = 0 - row.amount, balance = balance - row.amount, create = Wlniao.DateTools.GetUnix(), paytime = Wlniao.DateTools.GetUnix(), ispay = 1, payid = row.id, remarks = "" });
                                            }
                                        }
                                        // A single SaveChanges stores the order and any prepaid
                                        // deduction added above; a count of 0 reports failure.
                                        db.Update(row);
                                        row.updateFrom(db);
                                        if (db.SaveChanges() > 0)
                                        {
                                            return Json(new Wlniao.ApiResult<bool, string>(true, "支付成功"));
                                        }
                                        else
                                        {
                                            return Json(new Wlniao.ApiResult<string>("支付失败，请刷新页面查看"));
                                        }
                                    }
                                    // Only reached when payway is 0 or less; control then falls
                                    // through to the empty response at the end.
                                    errorMsg = "所选择的支付方式无效";
                                }
                                else
                                {
                                    if (row.payway == 3)
                                    {
                                        return Json(new Wlniao.ApiResult<bool, string>(true, "此订单已使用微信支付"));
                                    }
                                    else
                                    {
                                        return Json(new Wlniao.ApiResult<bool, string>(true, "支付成功"));
                                    }
                                }
                            }
                            else
                            {
                                return NoPermission(false);
                            }
                        }
                        else if (method == "check")
                        {
                            // The current session becomes payee only when none is set, so an
                            // existing payee is kept.
                            if (string.IsNullOrEmpty(row.payee))
                            {
                                row.payee = _sid;
                            }
                            row.PayCheck(icommon);
                            if (row.paytime > 0)
                            {
                                return Json(new Wlniao.ApiResult<bool, string>(true, "订单支付成功，正在跳转至单据"));
                            }
                            else
                            {
                                return Json(new Wlniao.ApiResult("订单暂未支付，请稍后再查询"));
                            }
                        }
                        else if (method == "wx_qrpay")                          //获取微信扫码支付二维码
                        {
                            // A configured iAppUrl is used as is; otherwise the app host is
                            // trimmed of any query string and trailing slash before the notice
                            // path is appended.
                            var _url = Program.iAppUrl;
                            if (string.IsNullOrEmpty(Program.iAppUrl))
                            {
                                _url = icommon.AppHost(Wlniao.i.iCommon.iApp);
                                // IndexOf must be above 0, so a '?' at the very start is left in
                                // place.
                                if (_url.IndexOf('?') > 0)
                                {
                                    _url = _url.Substring(0, _url.IndexOf('?'));
                                }
                                _url = _url.TrimEnd('/');
                            }
                            // The QR request carries row.payid, while the notice callback path
                            // carries row.id; an empty remarks falls back to a fixed description.
                            return Json(icommon.NewWxQrPay(row.payid, row.amount, string.IsNullOrEmpty(row.remarks) ? "幼儿园在线缴费" : row.remarks, "", _url + "/wx_notice/" + row.id));
                        }
                        else
                        {
                            if (Permission("School_Pay"))
                            {
                                var auser = Wlniao.i.Account.GetName(icommon, _sid);
                                ViewBag.Id = row.id;
                                ViewBag.Student = row.student;
                                ViewBag.Amount = row.amount.ToString("F2");
                                ViewBag.Paid = row.payamount.ToString("F2");
                                // Orders whose from is "retainer" cannot be paid from prepaid
                                // funds, so for them the balance query is skipped and shown as
                                // 0.00.
                                ViewBag.Retainer = row.from != "retainer";
                                ViewBag.Balance = row.from == "retainer" ? "0.00" : db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2");

                                ViewBag.AccountName = string.IsNullOrEmpty(auser) ? "无" : auser;
                                // The two payway settings default to "true", so those options stay
                                // enabled unless a setting says otherwise.
                                ViewBag.Payway1 = (icommon.Setting("payway1", "true") == "true");
                                ViewBag.Payway2 = (icommon.Setting("payway2", "true") == "true");
                                return View("~/Views/app/pay.cshtml");
                            }
                            return NoPermission(false);
                        }
                    }
                }
            }
            // Reached for a missing id, an unknown order or an invalid payway; errorMsg holds the
            // reason.
            return Content("");
        }
    }
}
