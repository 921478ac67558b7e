/*
 * Builds printable report tables from fee, payment, refund and student records, and lets the
 * browser download a table as an .xls file. Before each non-export action, OnActionExecuting reads
 * organ, start and end from the request. It turns the two dates into a whole-day range held in
 * per-instance fields and checks report permission for the organ, and the report actions then read
 * those fields. Each report action joins title, period, header, data, total and signature rows
 * into one HTML string, puts it in ViewBag.Table and renders the shared _chart view. Export takes
 * two calls: a POST stores table HTML in a static cache keyed by _sid, and a later request wraps
 * that HTML in a styled page sent as an Excel attachment.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq.Expressions;
using System;
using System.Linq;
using System.Text;
using Wlniao;
using Encoding = System.Text.Encoding;
using Convert = System.Convert;
using Wlniao.Text;
using Wlniao.i;

namespace App.Controllers
{
    /// <summary>
    /// 报表控制器
    /// </summary>
    public class chartController : iController
    {
        /// <summary>
        /// 默认开始时间
        /// </summary>
        DateTime start = DateTime.MinValue;
        /// <summary>
        /// 默认结束时间
        /// </summary>
        DateTime end = DateTime.MinValue;
        /// <summary>
        /// 缓存的导出内容（按登录账号）
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, string> exportCache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        //单元格的边框样式
        static string borderStyle = "0.5pt solid #111111";
        //汇总行的背景样式
        static string summarStyle = "background-color:#D3D3D3;";
        /// <summary>
        /// 机构
        /// </summary>
        string organ = "";
        /// <summary>
        /// 数据访问
        /// </summary>
        protected Models.MyContext db = new Models.MyContext();
        /// <summary>
        /// 操作前校验和数据初始化
        /// </summary>
        /// <param name="filterContext"></param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Action names that start with "export", compared in lower case, skip the date and
            // organ parsing and the permission check, so export2xls needs no start or end
            // parameter and only the base handler runs for it.
            if (filterContext.ActionDescriptor.RouteValues["action"].ToLower().StartsWith("export"))
            {
                base.OnActionExecuting(filterContext);
                return;
            }
            // organ may be empty. The reports then leave the organ condition out of their queries
            // and pass the empty value to GetFullName for the title.
            organ = GetRequest("organ", "");
            string start_str = GetRequest("start", "");
            string end_str = GetRequest("end", "");
            // Every other action, index included, must receive both start and end. When either is
            // missing, the error page becomes the result and base.OnActionExecuting is never
            // called, so the action itself does not run.
            if (string.IsNullOrEmpty(start_str))
            {
                errorMsg = "报表开始时间未选择";
                // The page template's three placeholders are filled by plain string replacement
                // with errorTitle, errorIcon and the message set just above.
                filterContext.Result = new ContentResult()
                {
                    ContentType = "text/html;charset=utf-8",
                    Content = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>"
                        .Replace("{{errorTitle}}", errorTitle)
                        .Replace("{{errorIcon}}", errorIcon)
                        .Replace("{{errorMsg}}", errorMsg)
                };
                return;
            }
            else if (string.IsNullOrEmpty(end_str))
            {
                // Same error page as for a missing start, with the message for a missing end date.
                errorMsg = "报表结束时间未选择";
                filterContext.Result = new ContentResult()
                {
                    ContentType = "text/html;charset=utf-8",
                    Content = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>"
                        .Replace("{{errorTitle}}", errorTitle)
                        .Replace("{{errorIcon}}", errorIcon)
                        .Replace("{{errorMsg}}", errorMsg)
                };
                return;
            }
            // Appending the times makes the range cover whole days: start is the first second of
            // its date and end is the last second of its date. A report run with the same date for
            // both therefore covers that entire day. Text that Convert.ToDateTime cannot parse
            // throws a FormatException here, before the action runs.
            start = Convert.ToDateTime(start_str + " 00:00:00");
            end = Convert.ToDateTime(end_str + " 23:59:59");
            // The organ permission check runs only after the base handler. A failed check
            // overwrites whatever result is set with the no-permission response, so the report
            // action is skipped.
            base.OnActionExecuting(filterContext);
            if (!PermissionOrgan(organ, "School_Report", ""))
            {
                filterContext.Result = NoPermission(false);
            }
        }
        /// <summary>
        /// 图表界面
        /// </summary>
        /// <returns></returns>
        public IActionResult index()
        {
            // Gives the view the configurable heading for the student-number column, with 学号 as
            // the fallback text passed to GetLabel; the report actions use the same call for their
            // headers.
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View();
        }
        /// <summary>
        /// 导入HTML生成EXCEL
        /// </summary>
        /// <returns></returns>
        public IActionResult export2xls()
        {
            // First call: the client posts finished table HTML in the form field "table". The POST
            // replaces any earlier entry for the same _sid, because the static dictionary holds
            // one table per key and is shared by all requests.
            if (Request.Method == "POST" && Request.Form.ContainsKey("table"))
            {
                exportCache[_sid] = (string)Request.Form["table"];
                // The reply reports the stored length in characters rather than returning the
                // table.
                return Json(new { success = true, length = exportCache[_sid].Length });
            }
            else if (exportCache.TryGetValue(_sid, out string table) && !string.IsNullOrEmpty(table))
            {
                // Second call, meaning any request that carries no table field: the file is built
                // from the cached HTML. The entry is left in the cache, so a later download
                // without a new POST returns the same table again.
                string name = GetRequest("name", "");
                if (string.IsNullOrEmpty(name))
                {
                    // Without a name parameter, the file is named after the current time,
                    // formatted down to the minute.
                    name = Wlniao.DateTools.Format("yyyy年MM月dd日 HH点mm分");
                }
                // The page is the cached table wrapped in a minimal HTML document. The embedded
                // CSS gives every cell the shared thin border, the 10pt 宋体 font, small padding and
                // centered text, and collapses the table borders.
                string xls = "";
                xls += "<html>\n";
                xls += "<head><meta charset=\"utf-8\" /><style type=\"text/css\">\n";
                xls += "*{margin:0;padding:0;}";
                xls += "table{margin:0 auto;border-collapse:collapse;border:none;}";
                xls += "td{border-collapse:collapse;font-family:宋体;font-size:10pt;padding:2pt;text-align:center;border:" + borderStyle + "}";
                xls += "</style></head>\n";
                xls += "<body>\n";
                // Line-break tags are removed from the table before it is embedded, but only in
                // the three exact spellings <br>, <br > and <br/>; any other spelling, such as
                // upper case, stays in.
                xls += table.Replace("<br>", "").Replace("<br >", "").Replace("<br/>", "");
                xls += "\n</body>\n";
                xls += "</html>";
                // strLength carries the length of the generated string in characters. For Chinese
                // text this is smaller than the number of UTF-8 bytes actually sent.
                Response.Headers.Add("strLength", xls.Length.ToString());
                // The file name is URL-encoded so non-ASCII text, such as the 年 and 月 of the
                // default name, can go into the header value, and .xls is appended after encoding.
                Response.Headers.Add("Content-Disposition", "attachment;filename=" + Wlniao.Text.StringUtil.UrlEncode(name) + ".xls");
                // Sent as UTF-8 text with the Excel MIME type, which matches the meta charset
                // written in the page head.
                return Content(xls, "application/ms-excel", Encoding.UTF8);
            }
            // Reached when nothing is cached for this _sid yet, or when the cached value is empty.
            return Json(new { success = false });
        }
        /// <summary>
        /// 预缴费报表
        /// </summary>
        /// <returns></returns>
        public IActionResult yjfbb()
        {
            // Column count used for the colspan of the title and period rows. It must equal the
            // number of cells in the header row, eight here, and the data, total and signature
            // rows each write the same eight cells.
            int cols = 8;
            string Table = "";

            // The title is the organ's full name followed by the report name; with an empty organ,
            // GetFullName still receives it.
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "预缴费报表";
            Table += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            // Period label rule: identical start and end dates give a single 日期 line. An end one
            // day before the same date next month gives a month label, an end one day before the
            // same date next year gives a year label, and anything else prints both dates. For
            // example, a start on the 15th and an end on the 14th of the next month also counts as
            // a month, labelled with the start's year and month.
            var datetimestr = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // Only the yyyy-MM-dd text is compared, so end's 23:59:59 time does not matter.
                // The month test runs before the year test.
                var endTest = start.AddMonths(1);
                endTest = endTest.AddDays(-1);
                if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    datetimestr = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // A start on the 1st of a month and an end on the last day before the same
                    // date one year later gives 时间：yyyy年 with the start's year, even when the
                    // range runs into the next calendar year.
                    endTest = start.AddYears(1);
                    endTest = endTest.AddDays(-1);
                    if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        datetimestr = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        // Fallback for every other span, including an end date earlier than the
                        // start date.
                        datetimestr = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            // The &nbsp; indents the left-aligned period text slightly inside its bordered cell.
            Table += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + datetimestr + "</td></tr>";
            string thead = "";
            thead += "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">学员姓名</td>";
            // The third heading follows the configured student-number label, as on the index page.
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">时间</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">抵扣</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">余额</td>";
            thead += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead += "</tr>";
            Table += thead;

            // Only prepaid records of the current _wkey whose type is 2 or 3 belong in this
            // report.
            Expression<Func<Models.RetainerFee, bool>> where1 = a => a.wkey == _wkey && a.type > 1 && a.type < 4;
            if (!string.IsNullOrEmpty(organ))
            {
                // The organ condition is added to the predicate only when an organ was requested;
                // an empty organ leaves the records unfiltered by organ.
                where1 = where1.And(a => a.organ == organ);
            }
            int index = 0;
            // Each record is joined to its Pay row by payid, and that join supplies paytime, so
            // records with no matching Pay row drop out. The period filter compares paytime, a
            // Unix-style number as its later formatting with FormatUnix shows, with both range
            // ends passed through GetUnix. The list is materialized so the total row below reuses
            // it without another query.
            var list = (from a in db.RetainerFee.Where(where1) join c in db.Pay on a.payid equals c.id select new { student = a.student, amount = a.amount, balance = a.balance, type = a.type, remarks = a.remarks, ispay = a.ispay, payid = a.payid, paytime = c.paytime, payway = c.payway, payamount = c.payamount }).Where(a => a.paytime >= Wlniao.DateTools.GetUnix(start) && a.paytime <= Wlniao.DateTools.GetUnix(end)).ToList();
            // Rows are numbered in payid order, and index counts the rows written so the total row
            // can tell whether any exist.
            foreach (var item in list.OrderBy(a => a.payid))
            {
                // Student name and number come from a separate query per row, limited to the same
                // _wkey.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                string tbody = "<tr>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + student.name + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + student.studentid + "</td>";
                // The date column shows the payment time cut to its date.
                tbody += "<td style=\"text-align:center;border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                // One signed amount is split over two columns: a positive amount appears under 缴费,
                // a negative one under 抵扣 with its minus sign, and the other cell stays empty. A
                // zero amount leaves both empty.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount > 0 ? item.amount.ToString("F2") : "") + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount < 0 ? item.amount.ToString("F2") : "") + "</td>";
                // The balance is printed only when it is positive; a zero or negative balance
                // leaves the cell blank.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.balance > 0 ? item.balance.ToString("F2") : "") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + item.remarks + "</td>";
                tbody += "</tr>";
                // Any cell whose whole text is exactly 0.00 is blanked by this replacement. Here
                // that only catches values that format as 0.00, such as 0.001.
                Table += tbody.Replace(">0.00</td>", "></td>");
            }
            // The total row is written only when at least one data row was; the signature row
            // below is written either way.
            if (index > 0)
            {
                string tf = "<tr>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Totals example: amounts 100, 50 and -30 give 150.00 under 缴费, -30.00 under 抵扣,
                // and their net sum 120.00 in the balance column. The balance column's total is
                // that net sum, not a sum of the per-row balances.
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.amount > 0).Sum(a => a.amount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.amount < 0).Sum(a => a.amount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "</tr>";
                // Blanks any total that formats as exactly 0.00, for example a report with no
                // negative amounts leaves its 抵扣 total empty.
                Table += tf.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row uses borderless cells and is always appended, even to a report
                // with no data. Its eight cells match cols.
                Table += "<tr>";
                Table += "<td style=\"border:0\"></td>";
                Table += "<td style=\"border:0;text-align:left;\">制表：</td>";
                Table += "<td style=\"border:0\"></td>";
                Table += "<td style=\"border:0\"></td>";
                Table += "<td style=\"border:0;text-align:left;\">审核：</td>";
                Table += "<td style=\"border:0\"></td>";
                Table += "<td style=\"border:0;text-align:left;\">财务：</td>";
                Table += "<td style=\"border:0\"></td>";
                Table += "</tr>";

                // Every report action renders this same _chart view and differs only in the row
                // HTML passed through ViewBag.Table.
                ViewBag.Table = Table;
                return View("~/Views/_chart.cshtml");
            }
        }
        /// <summary>
        /// 收款汇总表
        /// </summary>
        /// <returns></returns>
        public IActionResult skhzb()
        {
            // Two settings decide whether the cash and card columns appear. Only the exact text
            // "true" enables a column, and "true" is also the fallback value passed to Setting.
            bool payway1 = icommon.Setting("payway1", "true") == "true";
            bool payway2 = icommon.Setting("payway2", "true") == "true";
            // Ten fixed columns plus one for each enabled method, so cols is 10, 11 or 12. The
            // header, data, total and signature rows each add the same optional cells so every row
            // stays cols wide.
            int cols = 10;
            if (payway1) { cols++; }
            if (payway2) { cols++; }

            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "收款汇总表";
            Table += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            // Same period label rule as in the prepaid report.
            var datetimestr = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var endTest = start.AddMonths(1);
                endTest = endTest.AddDays(-1);
                if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    datetimestr = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    endTest = start.AddYears(1);
                    endTest = endTest.AddDays(-1);
                    if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        datetimestr = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        datetimestr = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            Table += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + datetimestr + "</td></tr>";
            string thead = "";
            thead += "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            // The fee-code heading is a configurable label, with 缴费代码 as its fallback text.
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">销售数量</td>";
            // The cash and card headings are written in the same order as the optional cells of
            // each data row.
            if (payway1) { thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金</td>"; }
            if (payway2) { thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">刷卡</td>"; }
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">在线支付</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">预缴抵扣</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">其他</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">总金额</td>";
            thead += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead += "</tr>";
            Table += thead;

            // Starts from the fee detail lines of the current _wkey. The organ condition below
            // applies to the detail line itself.
            Expression<Func<Models.FeeOrderDetail, bool>> where = c => c.wkey == _wkey;
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            int index = 0;
            // Detail lines are joined to their orders and kept only when the order's ispay is 1,
            // then joined to Pay through the order's payid for paytime and payway. The range
            // therefore selects lines by payment time, not by order time or fee period.
            var list = (from a in db.FeeOrderDetail.Where(@where) join b in db.FeeOrder on a.feeorder equals b.id select new { feescale = a.feescale, count = a.count, amount = a.amount, discount = a.discount, ispay = b.ispay, payid = b.payid })
                .Where(a => a.ispay == 1)
                .Join(db.Pay, t => t.payid, c => c.id, (a, c) => new { feescale = a.feescale, count = a.count, amount = a.amount, discount = a.discount, ispay = a.ispay, payid = a.payid, paytime = c.paytime, payway = c.payway, payamount = c.payamount })
                .Where(a => a.paytime >= Wlniao.DateTools.GetUnix(start) && a.paytime <= Wlniao.DateTools.GetUnix(end))
                .ToList();
            // Writes one output row per distinct feescale, in ascending feescale order. Each row
            // sums every detail line that carries that feescale.
            foreach (var item in list.OrderBy(a => a.feescale).Select(a => a.feescale).Distinct())
            {
                var items = list.Where(a => a.feescale == item).ToList();
                // The fee scale is read by one query per group. When it is not found, a
                // placeholder named 其他 with no code and zero price is used, and the zero price
                // leaves the price cell blank.
                var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == item).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                string tbody = "<tr>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.feenumber + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.name + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (scale.price > 0 ? scale.price.ToString("F2") : "") + "</td>";
                // Counts are shown with two decimals and ".00" removed, so 3 shows as 3 while 2.5
                // stays 2.50.
                tbody += "<td style=\"border:" + borderStyle + "\">" + items.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                if (payway1)
                {
                    // All money columns hold amount minus discount. payway 1 fills the cash column
                    // when that column is enabled.
                    tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 1).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                if (payway2)
                {
                    // payway 2 fills the card column when that column is enabled.
                    tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 2).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                // payway 3 and 4 share the online column, 6 is prepaid deduction, and 5 and 7 fall
                // under 其他. A payway outside 1 to 7 appears only in the total.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 3 || a.payway == 4).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 6).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Where(a => a.payway == 5 || a.payway == 7).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                // The total is the net amount of every line in the group, whatever its payway and
                // whether or not its column is shown. Example: a cash line of 100 with 10 discount
                // and an online line of 50 give 90.00 cash, 50.00 online and 140.00 total.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + items.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\"></td>";
                tbody += "</tr>";
                // Method cells whose sum is zero are blanked, so a fee paid only online shows
                // empty cash and card cells.
                Table += tbody.Replace(">0.00</td>", "></td>");
            }
            // The total row repeats the per-group sums over the whole list, with the same optional
            // columns and the same payway groupings, so each total equals the sum of its column
            // above.
            if (index > 0)
            {
                string tf = "<tr>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The count total strips ".00" the same way the row counts do.
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                if (payway1)
                {
                    tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 1).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                if (payway2)
                {
                    tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 2).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                }
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 3 || a.payway == 4).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 6).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 5 || a.payway == 7).Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "</tr>";
                Table += tf.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row adds one blank cell per enabled method column, so its cell
                // count stays equal to cols.
                string tf = "<tr>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">制表：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                if (payway1) { tf += "<td style=\"border:0\"></td>"; }
                if (payway2) { tf += "<td style=\"border:0\"></td>"; }
                tf += "<td style=\"border:0;text-align:left;\">审核：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">财务：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "</tr>";
                Table += tf;

                ViewBag.Table = Table;
                return View("~/Views/_chart.cshtml");
            }
        }
        /// <summary>
        /// 收款明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult skmxb()
        {
            // Thirteen columns. On each payment's first line, the payer, student number, method,
            // date and remarks cells are merged down over all lines of that payment.
            int cols = 13;

            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "收款明细表";
            Table += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            var datetimestr = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var endTest = start.AddMonths(1);
                endTest = endTest.AddDays(-1);
                if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    datetimestr = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    endTest = start.AddYears(1);
                    endTest = endTest.AddDays(-1);
                    if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        datetimestr = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        datetimestr = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            Table += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + datetimestr + "</td></tr>";
            string thead = "";
            thead += "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            thead += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">缴费期间</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">实收（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费方式</td>";
            thead += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">缴费日期</td>";
            thead += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead += "</tr>";
            Table += thead;

            // Same _wkey and optional organ conditions on the detail lines as in the summary
            // report.
            Expression<Func<Models.FeeOrderDetail, bool>> where = c => c.wkey == _wkey;
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            int index = 0;
            // All fee scales of the _wkey are loaded once and looked up in memory for each row,
            // instead of one query per row.
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // Detail lines of paid orders are joined to FeeOrder a second time to pick up the
            // order's student, then to Pay for payment time and method. Lines are kept when their
            // payment time is inside the range.
            var list = (from a in db.FeeOrderDetail.Where(@where) join b in db.FeeOrder on a.feeorder equals b.id select new { feescale = a.feescale, feeorder = a.feeorder, count = a.count, amount = a.amount, discount = a.discount, begintime = a.begintime, endtime = a.endtime, ispay = b.ispay, payid = b.payid })
                .Where(a => a.ispay == 1)
                .Join(db.FeeOrder, t => t.feeorder, c => c.id, (a, c) => new { feescale = a.feescale, feeorder = a.feeorder, count = a.count, amount = a.amount, discount = a.discount, begintime = a.begintime, endtime = a.endtime, ispay = a.ispay, payid = a.payid, student = c.student })
                .Join(db.Pay, t => t.payid, c => c.id, (a, c) => new { feescale = a.feescale, feeorder = a.feeorder, count = a.count, amount = a.amount, discount = a.discount, begintime = a.begintime, endtime = a.endtime, ispay = a.ispay, payid = a.payid, student = a.student, paytime = c.paytime, payway = c.payway, payamount = c.payamount })
                .Where(a => a.paytime >= Wlniao.DateTools.GetUnix(start) && a.paytime <= Wlniao.DateTools.GetUnix(end))
                .ToList();
            // spanKey holds the payid of the previous row; a new merged group starts whenever
            // payid changes.
            var spanKey = "";
            // The second OrderBy makes payid the sort key. Because LINQ ordering is stable, the
            // lines of one payment stay in paytime order, and all lines of a payment end up next
            // to each other, which the merged cells need.
            foreach (var item in list.OrderBy(a => a.paytime).OrderBy(a => a.payid))
            {
                var spanTd = "";
                // The first line of each payment gets a rowspan equal to the number of list rows
                // with that payid. Example: a payment covering three fee lines gives its first row
                // rowspan="3", and the next two rows leave out the five merged cells, so they have
                // eight cells each.
                if (item.payid != spanKey)
                {
                    spanKey = item.payid;
                    spanTd = " rowspan=\"" + (list.Where(a => a.payid == spanKey).Count()) + "\"";
                }
                // A fee scale that is not in the loaded list falls back to the 其他 placeholder with
                // a blank code and price.
                var scale = scales.Where(a => a.id == item.feescale).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                string payway = "";
                // Maps the payway code to its display text. Codes outside 1 to 6, 7 included, show
                // as 其他.
                switch (item.payway)
                {
                    case 1:
                        {
                            payway = "现金";
                            break;
                        }
                    case 2:
                        {
                            payway = "刷卡";
                            break;
                        }
                    case 3:
                        {
                            payway = "微信";
                            break;
                        }
                    case 4:
                        {
                            payway = "支付宝";
                            break;
                        }
                    case 5:
                        {
                            payway = "转账代扣";
                            break;
                        }
                    case 6:
                        {
                            payway = "预缴抵扣";
                            break;
                        }
                    default:
                        {
                            payway = "其他";
                            break;
                        }
                }
                // The student query runs for every line, including lines whose student cells are
                // merged away.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                string tbody = "<tr>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.feenumber + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.name + "</td>";
                // These merged cells are written only on a payment's first line, where spanTd is
                // set; their rowspan covers the payment's following lines.
                tbody += string.IsNullOrEmpty(spanTd) ? "" : ("<td" + spanTd + " style=\"border:" + borderStyle + "\">" + student.name + "</td>");
                tbody += string.IsNullOrEmpty(spanTd) ? "" : ("<td" + spanTd + " style=\"border:" + borderStyle + "\">" + student.studentid + "</td>");
                // The fee period shows begintime and endtime as their stored values joined by a
                // dash, without formatting.
                tbody += "<td style=\"border:" + borderStyle + "\">" + item.begintime + " - " + item.endtime + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (scale.price > 0 ? scale.price.ToString("F2") : "") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                // The discount is printed as is and the received column shows amount minus
                // discount. Either cell is blanked by the replacement below when it formats as
                // 0.00.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2") + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                tbody += string.IsNullOrEmpty(spanTd) ? "" : ("<td" + spanTd + " style=\"border:" + borderStyle + "\">" + payway + "</td>");
                // The payment date is shown once per payment, formatted from the Unix-style
                // paytime.
                tbody += string.IsNullOrEmpty(spanTd) ? "" : ("<td" + spanTd + " style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>");
                tbody += string.IsNullOrEmpty(spanTd) ? "" : ("<td" + spanTd + " style=\"border:" + borderStyle + "\"></td>");
                tbody += "</tr>";
                Table += tbody.Replace(">0.00</td>", "></td>");
            }
            // The totals row sums count, discount and net received over all lines. Its 13 cells
            // match a payment's full first row.
            if (index > 0)
            {
                string tf = "<tr>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.discount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "</tr>";
                Table += tf.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row's 13 borderless cells match cols, with the 审核 and 财务 labels
                // placed further right than in the narrower reports.
                string tf = "<tr>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">制表：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">审核：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">财务：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "</tr>";
                Table += tf;
                ViewBag.Table = Table;

                return View("~/Views/_chart.cshtml");
            }
        }
        /// <summary>
        /// 欠费明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult qfmxb()
        {
            // Twelve columns, one fewer than the payment detail report because there is no payment
            // method column.
            int cols = 12;

            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "欠费明细表";
            Table += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            var datetimestr = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var endTest = start.AddMonths(1);
                endTest = endTest.AddDays(-1);
                if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    datetimestr = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    endTest = start.AddYears(1);
                    endTest = endTest.AddDays(-1);
                    if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        datetimestr = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        datetimestr = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            Table += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + datetimestr + "</td></tr>";
            string thead = "";
            thead += "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            thead += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">欠费人姓名</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">欠费期间</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">应收（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">欠费日期</td>";
            thead += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead += "</tr>";
            Table += thead;

            // Same _wkey and optional organ conditions on the detail lines as in the other fee
            // reports.
            Expression<Func<Models.FeeOrderDetail, bool>> where = c => c.wkey == _wkey;
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            int index = 0;
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // Only lines of unpaid orders (ispay 0) are included. The second join to FeeOrder
            // supplies the student and the order's create time. No date condition is applied, so
            // the requested range appears only in the period label.
            var list = (from a in db.FeeOrderDetail.Where(@where) join b in db.FeeOrder on a.feeorder equals b.id select new { feescale = a.feescale, feeorder = a.feeorder, count = a.count, amount = a.amount, discount = a.discount, begintime = a.begintime, endtime = a.endtime, ispay = b.ispay, payid = b.payid })
                .Where(a => a.ispay == 0)
                .Join(db.FeeOrder, t => t.feeorder, c => c.id, (a, c) => new { feescale = a.feescale, feeorder = a.feeorder, count = a.count, amount = a.amount, discount = a.discount, begintime = a.begintime, endtime = a.endtime, ispay = a.ispay, payid = a.payid, student = c.student, create = c.create })
                .ToList();
            // Rows run from the oldest order create time to the newest.
            foreach (var item in list.OrderBy(a => a.create))
            {
                var scale = scales.Where(a => a.id == item.feescale).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                string tbody = "<tr>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.feenumber + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.name + "</td>";
                // Each line shows its own student, with no merged cells, since unpaid orders have
                // no payment to group by.
                tbody += "<td style=\"border:" + borderStyle + "\">" + student.name + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + student.studentid + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + item.begintime + " - " + item.endtime + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (scale.price > 0 ? scale.price.ToString("F2") : "") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2") + "</td>";
                // 应收 is amount minus discount for the line, blanked like the other money cells
                // when it formats as 0.00.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                // The 欠费日期 column is the order's create time cut to its date.
                tbody += "<td style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.create, "yyyy-MM-dd") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\"></td>";
                tbody += "</tr>";
                Table += tbody.Replace(">0.00</td>", "></td>");
            }
            // The totals row sums count, discount and amount minus discount over all unpaid lines,
            // in the same 12-cell layout.
            if (index > 0)
            {
                string tf = "<tr>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.discount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "</tr>";
                Table += tf.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row's 12 borderless cells match cols.
                string tf = "<tr>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">制表：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">审核：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">财务：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "</tr>";
                Table += tf;

                ViewBag.Table = Table;
                return View("~/Views/_chart.cshtml");
            }
        }
        /// <summary>
        /// 退费明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult tfmxb()
        {
            // Nine columns, ending in a wider 退费原因 column.
            int cols = 9;

            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "退费明细表";
            Table += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            var datetimestr = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var endTest = start.AddMonths(1);
                endTest = endTest.AddDays(-1);
                if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    datetimestr = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    endTest = start.AddYears(1);
                    endTest = endTest.AddDays(-1);
                    if (endTest.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        datetimestr = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        datetimestr = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            Table += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + datetimestr + "</td></tr>";
            string thead = "";
            thead += "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            thead += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">退款人姓名</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">金额（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">退费日期</td>";
            thead += "<td style=\"font-weight:bolder;width:128pt;border:" + borderStyle + "\">退费原因</td>";
            thead += "</tr>";
            Table += thead;

            // Refunds are taken only with state 3 and a create time inside the range. The refund
            // record itself carries feescale, student, count, amount and reasons, so no joins are
            // needed.
            Expression<Func<Models.Refund, bool>> where = c => c.wkey == _wkey && c.state == 3 && c.create >= Wlniao.DateTools.GetUnix(start) && c.create <= Wlniao.DateTools.GetUnix(end);
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            int index = 0;
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // The list is materialized so the totals below reuse it.
            var list = db.Refund.Where(where).ToList();
            // Rows are numbered in order of refund create time.
            foreach (var item in list.OrderBy(a => a.create))
            {
                var scale = scales.Where(a => a.id == item.feescale).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                // The student is read by a separate query per row, limited to the current _wkey.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                string tbody = "<tr>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.feenumber + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + scale.name + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + stu.name + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + stu.studentid + "</td>";
                // A zero count is blanked by comparing its F2 text. Other counts keep both
                // decimals here, unlike the total row, which strips ".00".
                tbody += "<td style=\"border:" + borderStyle + "\">" + (item.count.ToString("F2") == "0.00" ? "" : item.count.ToString("F2")) + "</td>";
                // The refund amount is printed as stored, with no discount applied, and becomes
                // blank when it formats as 0.00.
                tbody += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.amount.ToString("F2") + "</td>";
                tbody += "<td style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.create, "yyyy-MM-dd") + "</td>";
                // The refund reason is left-aligned, unlike the centered cells set by the export
                // CSS.
                tbody += "<td style=\"text-align:left;border:" + borderStyle + "\">" + item.reasons + "</td>";
                tbody += "</tr>";
                Table += tbody.Replace(">0.00</td>", "></td>");
            }
            // The totals row sums count and amount over all listed refunds, in the same nine-cell
            // layout.
            if (index > 0)
            {
                string tf = "<tr>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                tf += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount).ToString("F2") + "</td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tf += "</tr>";
                Table += tf.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row's nine borderless cells match cols.
                string tf = "<tr>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">制表：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">审核：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "<td style=\"border:0;text-align:left;\">财务：</td>";
                tf += "<td style=\"border:0\"></td>";
                tf += "</tr>";
                Table += tf;

                ViewBag.Table = Table;
                return View("~/Views/_chart.cshtml");
            }
        }
    }
}
