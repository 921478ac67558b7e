/*
 * Serves fee orders, choosing the work by the do value. "set" builds one order for a student from
 * posted fee-scale items, prices each line from the stored scale, and applies the newest matching
 * discount. It then saves the order and its details in one SaveChanges call and pushes a notice.
 * "push" resends the notice for an unpaid order, and "pager" lists orders for a campus or for one
 * student. Any other value renders the page. Each branch checks a School_FeeOrder permission, and
 * for pager the organ comes from ListOrgan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Models;
using Wlniao;
using Wlniao.Data;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 列表所属校园：指定学员时为学员的校园，否则为所选校园
        /// </summary>
        string ListOrgan(string school, string student)
        {
            // Returns null when the student id matches no student of this account; the school
            // argument is then ignored.
            return string.IsNullOrEmpty(student) ? school : db.Student.Where(a => a.wkey == _wkey && a.id == student).Select(a => a.organ).FirstOrDefault();
        }
        /// <summary>
        /// 缴费清单
        /// </summary>
        public IActionResult feeorder()
        {
            if (method == "set")
            {
                var id = GetRequest("student");
                // The lookup is scoped by _wkey, so an id from another account is treated as not
                // selected.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (student == null)
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                // The permission is checked against the student's stored organ, not against any
                // posted value.
                if (!PermissionOrgan(student.organ, "School_FeeOrder_Create", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                List<FeeScale> items;
                try
                {
                    // The raw value is parsed. Malformed JSON and a JSON null both end as an empty
                    // list, which the next check rejects.
                    items = JsonConvert.DeserializeObject<List<FeeScale>>(GetRequestNoSecurity("items")) ?? new List<FeeScale>();
                }
                catch
                {
                    items = new List<FeeScale>();
                }
                if (items.Count == 0)
                {
                    return Json(new { message = "缴费项目未选择，请选择" });
                }
                // The order and every detail are stamped with a term whose state is 1. Without
                // one, nothing is created.
                var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).Select(a => a.id).FirstOrDefault();
                if (string.IsNullOrEmpty(term))
                {
                    return Json(new { message = "当前学期未设置，请先设置" });
                }
                // payid starts empty, and a student without classes gets an empty string.
                var order = new FeeOrder { id = MyContext.NewId(), wkey = _wkey, term = term, organ = student.organ, classes = student.classes ?? "", student = student.id, payid = "", remarks = GetRequest("remarks"), create = DateTools.GetUnix() };
                var details = new List<FeeOrderDetail>();
                foreach (var item in items)
                {
                    // Only id, count and date are taken from each posted item. The name and price
                    // come from the stored scale, which must belong to the student's organ and
                    // have state > 0.
                    var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == item.id && a.organ == student.organ && a.state > 0).FirstOrDefault();
                    // One bad item rejects the whole request. Nothing has been added to the
                    // context yet, so nothing is saved.
                    if (scale == null || item.count <= 0)
                    {
                        return Json(new { message = "您选择的收费项目无效，请重新选择" });
                    }
                    var detail = new FeeOrderDetail { id = MyContext.NewId(), wkey = _wkey, term = term, organ = order.organ, classes = order.classes, student = student.id, feeorder = order.id, feescale = scale.id, feescalename = scale.name, price = scale.price, count = item.count, begintime = "", endtime = "", discountid = "", remark = "" };
                    // For example, price 120.5 × count 3 gives amount 361.5.
                    detail.amount = Math.Round(scale.price * item.count, 2);
                    if (DateTime.TryParse(item.date, out DateTime begin))
                    {
                        detail.begintime = begin.ToString("yyyy-MM-dd");
                        // The period runs ceil(count) months, at least one, ending the day before.
                        // Count 2.5 starting on the 15th ends on the 14th three months later;
                        // count 0.5 covers one month.
                        detail.endtime = begin.AddMonths((int)Math.Max(1, Math.Ceiling(item.count))).AddDays(-1).ToString("yyyy-MM-dd");
                    }
                    // Picks the newest, by create, of this student's discounts for this scale that
                    // have state 3 and times above 0.
                    var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == student.id && a.feescale == scale.id && a.state == 3 && a.times > 0).OrderByDescending(a => a.create).FirstOrDefault();
                    if (discount != null)
                    {
                        if (discount.mode == 0)
                        {
                            // quotiety is a factor. Amount 200 with 0.85 gives a discount of 200 −
                            // 170 = 30 and the remark 8.5折.
                            detail.discount = detail.amount - Math.Round(detail.amount * discount.quotiety, 2);
                            detail.remark = "优惠：" + (discount.quotiety * 10).ToString("F1") + "折";
                        }
                        else if (discount.mode == 1)
                        {
                            // quotiety is a unit price. Price 120, quotiety 100 and count 3 give a
                            // discount of 60.
                            detail.discount = Math.Round((scale.price - discount.quotiety) * item.count, 2);
                            detail.remark = "优惠价：" + discount.quotiety.ToString("F2") + "元";
                        }
                        else if (discount.mode == 2)
                        {
                            // quotiety is a flat reduction capped at the line amount. Amount 50
                            // with 80 gives 50.
                            detail.discount = Math.Min(detail.amount, discount.quotiety);
                            detail.remark = "减免：" + discount.quotiety.ToString("F2") + "元";
                        }
                        detail.discountid = discount.id;
                    }
                    details.Add(detail);
                }
                // The names are joined with 、 and cut to 200 characters.
                order.content = string.Join("、", details.Select(a => a.feescalename));
                order.content = order.content.Length > 200 ? order.content.Substring(0, 200) : order.content;
                // The order totals are the sums over its details. The payable sum, fullprice −
                // discount, is worked out only when listing.
                order.fullprice = details.Sum(a => a.amount);
                order.discount = details.Sum(a => a.discount);
                db.Add(order);
                db.AddRange(details);
                // The order and details are written by this single call. The notice is pushed only
                // after rows were saved.
                if (db.SaveChanges() > 0)
                {
                    // A failed push does not undo the saved order; its message is appended to the
                    // reply.
                    var push = order.WxPush(icommon, db);
                    return Json(new { success = true, message = "提交成功，缴费清单已生成。" + push.message, id = order.id });
                }
                return Json(new { message = "提交失败，您的操作未保存" });
            }
            else if (method == "push")
            {
                var id = GetRequest("id");
                var order = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                // Orders with ispay above 0 cannot be pushed again.
                if (order == null || order.ispay > 0)
                {
                    return Json(new { message = "要推送的缴费清单无效" });
                }
                if (!PermissionOrgan(order.organ, "School_FeeOrder_Create", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                var push = order.WxPush(icommon, db);
                return Json(new { success = push.success, message = push.message });
            }
            else if (method == "pager")
            {
                var school = GetRequest("school");
                var student = GetRequest("student");
                // Non-numeric page or rows values parse to 0.
                var pager = new Pager<object> { index = GetRequestInt("page"), size = GetRequestInt("rows") };
                if (string.IsNullOrEmpty(school) && string.IsNullOrEmpty(student))
                {
                    pager.message = "请选择需要管理的校园";
                    return Json(pager);
                }
                if (!PermissionOrgan(ListOrgan(school, student), "School_FeeOrder", _sid))
                {
                    pager.message = "您暂无进行当前操作的权限";
                    return Json(pager);
                }
                // When a student is given, the student filter wins and school is not used.
                var query = db.FeeOrder.Where(a => a.wkey == _wkey && (string.IsNullOrEmpty(student) ? a.organ == school : a.student == student));
                // The total is counted before paging, so it reflects every matching order.
                pager.total = query.Count();
                foreach (var row in query.OrderByDescending(a => a.create).Skip(pager.skip).Take(pager.size).ToList())
                {
                    // Each row loads its student separately. A missing student yields empty name
                    // and studentid.
                    var stu = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                    pager.rows.Add(new
                    {
                        id = row.id,
                        studentname = stu == null ? "" : stu.name,
                        studentid = stu == null ? "" : stu.studentid,
                        content = row.content,
                        fullprice = row.fullprice.ToString("F2"),
                        discount = row.discount.ToString("F2"),
                        amount = (row.fullprice - row.discount).ToString("F2"),
                        ispay = row.ispay,
                        paid = row.paid.ToString("F2"),
                        payid = row.payid,
                        pushstate = row.pushstate,
                        pushreturn = row.pushreturn,
                        create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                    });
                }
                return Json(pager);
            }
            else if (PermissionOrgan("organs", "School_FeeOrder", ""))
            {
                // The column label comes from the tenant's labels, defaulting to 学号.
                ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
                return View("~/Views/charge/feeorder.cshtml");
            }
            return NoPermission(false);
        }
    }
}
