/*
 * Renders a printable payment receipt and opens the client cashier page. ticket() finds a Pay
 * record within the current _wkey, either by its numeric payid or by its id, and sends unpaid
 * records to the payment page. For paid records it builds the table rows as one HTML string, from
 * the fee-order detail lines or from a single retainer record. It sums those rows and checks the
 * sum against the payment amount. When the check passes, the header fields, the rows and the
 * amount in Chinese words go to the ticket view through ViewBag; otherwise errorMsg is set and the
 * same view is returned. charge() only supplies a student-number label to the cashier view.
 */
using System;
using System.Linq;
using System.Text;
using Wlniao;
using Wlniao.Text;
using Wlniao.Log;
using Wlniao.Web;
using Wlniao.Cache;
using Wlniao.Notify;
using Wlniao.Serialize;
using Wlniao.OpenApi;
using Wlniao.Authority;
using Wlniao.WeChat;
using Wlniao.i;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Models;


namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 小票查看
        /// </summary>
        /// <returns></returns>
        public IActionResult ticket()
        {
            // An empty or missing id leaves the view with only the error message and no receipt
            // data.
            string id = GetRequest("id", "");
            // One border style is used for every generated cell and is also handed to the view as
            // Border, so changing it here restyles both the rows and the view's own borders.
            string color = "2px solid #111111";
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要查看的单据";
            }
            else
            {
                Pay pay = null;
                // An all-digit id is matched against payid, and any other id against the record
                // id. Both lookups are limited to the current _wkey, so records of other scopes
                // are not found.
                if (StringUtil.IsNumber(id)) {
                    pay = db.Pay.Where(a => a.wkey == _wkey && a.payid == id).FirstOrDefault();
                }else{
                    pay = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                }
                if (pay == null)
                {
                    errorMsg = "要查看的单据无效";
                }
                else
                {
                    // A paytime of 0 marks an unpaid record, which goes to the payment page by its
                    // id instead of producing a receipt.
                    if (pay.paytime == 0)
                    {
                        return Redirect("/pay?id=" + pay.id);
                    }
                    DateTime dt = DateTools.Convert(pay.paytime);
                    string organ = Organ.GetFullName(icommon, pay.organ);
                    // Payee values shorter than 15 characters are not looked up, so the view later
                    // shows "无" (none) for them.
                    string payee = pay.payee.Length < 15 ? "" : Account.GetName(icommon, pay.payee);
                    string studentName = "";
                    string html = "";
                    int count = 0;
                    // Sum of the amounts shown in the rows. It is compared with pay.amount after
                    // formatting and is never used raw.
                    double totalPrice = 0;
                    string total;
                    // Any source other than "feeorder" or "retainer" produces only blank padding
                    // rows and no student name, so it ends in the generic failure message.
                    if (pay.from == "feeorder")
                    {
                        var order = db.FeeOrder.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                        if (order == null)
                        {
                            errorMsg = "缴费清单加载失败";
                        }
                        else
                        {
                            studentName = db.Student.Where(a => a.wkey == order.wkey && a.id == order.student).Select(a => a.name).FirstOrDefault();
                            // Detail lines are sorted by count, largest first, and then by
                            // feescale, which fixes the row order on the printed receipt.
                            var feitems = db.FeeOrderDetail.Where(a => a.wkey == pay.wkey && a.feeorder == pay.fromid).OrderByDescending(a => a.count).ThenBy(a => a.feescale).ToList();
                            foreach (var item in feitems)
                            {
                                string date = "";
                                // The period column is filled only when both dates are exactly 10
                                // characters. Equal dates print the start date. Dates whose first
                                // seven characters (year and month) match print one month with 月
                                // appended. Any other pair prints a range "start 月 至 end 月". Other
                                // lengths leave the column blank.
                                if (item.begintime.Length == 10 && item.endtime.Length == 10)
                                {
                                    if (item.begintime == item.endtime)
                                    {
                                        date = item.begintime;
                                    }
                                    else if (item.begintime.Substring(0, 7) == item.endtime.Substring(0, 7))
                                    {
                                        date = item.begintime.Substring(0, 7) + "月";
                                    }
                                    else
                                    {
                                        date = item.begintime.Substring(0, 7) + "月 至 " + item.endtime.Substring(0, 7) + "月";
                                    }
                                }

                                count++;
                                html += "<tr>";
                                html += "  <td style=\"border:" + color + ";border-top:none\">" + count + "</td>";
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + item.feescalename + "</td>";
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + date + "</td>";
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + item.price.ToString("F2") + "</td>";
                                // Whole counts drop their decimals: 2 becomes "2", while 1.5 stays
                                // "1.50".
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + (item.discount > 0 ? item.discount.ToString("F2").Replace(".00", "") : "") + "</td>";
                                // Each line shows amount minus discount, and the same net value is
                                // added to the total. For example, lines of 300 with a 20 discount
                                // and 100 with none give 380.00.
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                                html += "</tr>";
                                totalPrice += item.amount - item.discount;
                            }
                        }
                    }
                    else if (pay.from == "retainer")
                    {
                        var order = db.RetainerFee.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                        if (order == null)
                        {
                            errorMsg = "预缴费用信息加载失败";
                        }
                        else
                        {
                            // A retainer payment always produces exactly one row. Its type code
                            // picks the label: deduction, prepaid fee, deposit, refund credit,
                            // refund withdrawal, or "other" for any unlisted code.
                            count++;
                            studentName = db.Student.Where(a => a.wkey == _wkey && a.id == order.student).Select(a => a.name).FirstOrDefault();
                            html += "<tr>";
                            html += "  <td style=\"border:" + color + ";border-top:none\">" + count + "</td>";
                            if (order.type == 0)
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">费用抵扣</td>";
                            }
                            else if (order.type == 1)
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">预缴费用</td>";
                            }
                            else if (order.type == 2)
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">预缴定金</td>";
                            }
                            else if (order.type == 3)
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">退费入账</td>";
                            }
                            else if (order.type == 4)
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">退款提现</td>";
                            }
                            else
                            {
                                html += "  <td style=\"border:" + color + ";border-top:none;border-left:none\">其他</td>";
                            }
                            html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                            html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                            html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                            html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                            // The amount cell shows pay.amount while the total adds order.amount.
                            // The later comparison therefore passes only when the two agree to two
                            // decimals.
                            html += "<td style=\"border:" + color + ";border-top:none;border-left:none\">" + pay.amount.ToString("F2") + "</td>";
                            html += "</tr>";
                            totalPrice += order.amount;
                        }
                    }
                    // Pads the table to at least four numbered rows. One retainer row gets rows 2
                    // to 4 added, and six fee lines get none.
                    while (count < 4)
                    {
                        count++;
                        html += "<tr>";
                        html += "<td style=\"border:" + color + ";border-top:none\">" + count + "</td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td>";
                        html += "<td style=\"border:" + color + ";border-top:none;border-left:none\"></td></tr>";
                    }
                    total = totalPrice.ToString("F2");
                    // Both values are compared as two-decimal strings, which avoids floating-point
                    // equality. The organ name and the student name must also be non-empty before
                    // any receipt field is set.
                    if (!string.IsNullOrEmpty(organ) && !string.IsNullOrEmpty(studentName) && total == pay.amount.ToString("F2"))
                    {
                        ViewBag.Border = color;
                        ViewBag.HtmlList = html;
                        ViewBag.OrganName = organ;
                        ViewBag.StudentName = studentName;
                        ViewBag.PayId = pay.payid;
                        ViewBag.PayOrder = string.IsNullOrEmpty(pay.payorder) ? "无" : pay.payorder;
                        ViewBag.AccountName = string.IsNullOrEmpty(payee) ? "无" : payee;
                        // Year, month and day come from the converted paytime and are passed as
                        // unpadded strings.
                        ViewBag.Year = dt.Year.ToString();
                        ViewBag.Month = dt.Month.ToString();
                        ViewBag.Day = dt.Day.ToString();
                        ViewBag.TotalPrice = total;
                        // Payway codes 1 to 7 map to fixed labels, and any other code leaves the
                        // label empty.
                        switch (pay.payway)
                        {
                            default: ViewBag.PayWay = ""; break;
                            case 1: ViewBag.PayWay = "现金"; break;
                            case 2: ViewBag.PayWay = "刷卡"; break;
                            case 3: ViewBag.PayWay = "微信支付"; break;
                            case 4: ViewBag.PayWay = "支付"; break;
                            case 5: ViewBag.PayWay = "转账代扣"; break;
                            case 6: ViewBag.PayWay = "预缴抵扣"; break;
                            case 7: ViewBag.PayWay = "其他"; break;
                        }

                        // Splits the two-decimal total into the yuan and fen parts. The "F2"
                        // format guarantees there are exactly two parts and that the second part
                        // has two digits.
                        var arr = total.SplitBy(new string[] { "." });
                        var chnString = "";
                        // A zero yuan part writes nothing, so 0.07 becomes just the fen phrase
                        // with no leading 元.
                        if (arr[0] != "0")
                        {
                            chnString = StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(arr[0]), false) + "元";
                        }
                        // Three cases are handled. ".00" appends 整 (exact). A fen part that starts
                        // with 0, such as 1205.07, gives the yuan phrase, then 零, then 7 分; the 零
                        // is added only when a yuan phrase exists. Any other fen part, such as
                        // 12.50, always inserts 零 before the fen phrase for 50.
                        if (arr[1] == "00")
                        {
                            chnString += "整";
                        }
                        else if (arr[1][0] == '0')
                        {
                            if (chnString.Length > 0)
                            {
                                chnString += "零";
                            }
                            chnString += StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(arr[1]), false) + "分";
                        }
                        else
                        {
                            chnString += "零";
                            chnString += StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(arr[1]), false) + "分";
                        }
                        ViewBag.CHNTotalPrice = chnString;
                    }
                    else {
                        errorMsg = "单据生成失败，请稍后再试";
                    }
                }
            }
            // Every path except the unpaid redirect ends here. Failures are told apart from
            // success only by errorMsg being set and the ViewBag receipt fields being absent.
            return View("~/Views/app/ticket.cshtml");
        }
        /// <summary>
        /// 客户端收银
        /// </summary>
        /// <returns></returns>
        public IActionResult charge()
        {
            // The student-number label is looked up under the key "studentid", with "学号" (student
            // number) passed as the default.
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View("~/Views/charge/charge.cshtml");
        }
    }
}
