/*
 * Fills the ViewBag with "yyyy-MM-dd" range strings for today, yesterday and the current and
 * previous month, quarter and year, then renders the fee chart view.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using Wlniao;
using Convert = System.Convert;
using Wlniao.i;
using Models;
using System.Security.Cryptography;
using System.Net.Http;

namespace App.Controllers
{
    public partial class appController : iController
    {
        public IActionResult feechart() {
            DateTime Today = DateTime.Now;
            // m is the zero-based offset of the current quarter's first month: May gives 5/3*3=3
            // (April), while June gives 6 and is corrected to 3 below.
            int m = Today.Month / 3 * 3;
            if (Today.Month % 3 == 0)
                m = m - 3;
            ViewBag.Today = Today.ToString("yyyy-MM-dd");
            ViewBag.Yeserday = Today.AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.MonthStart = Today.ToString("yyyy-MM-01");
            // The first day of next month minus one day, so February 2024 ends on the 29th.
            ViewBag.MonthEnd = (Convert.ToDateTime(Today.AddMonths(1).ToString("yyyy-MM-01"))).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.QuarterStart = (new DateTime(Today.Year, 1, 1)).AddMonths(m).ToString("yyyy-MM-01");
            ViewBag.QuarterEnd = (new DateTime(Today.Year, 1, 1)).AddMonths(m + 3).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.PrevYearStart = Today.AddYears(-1).ToString("yyyy-01-01");
            ViewBag.PrevYearEnd = Today.AddYears(-1).ToString("yyyy-12-31");
            ViewBag.PrevMonthStart = Today.AddMonths(-1).ToString("yyyy-MM-01");
            ViewBag.PrevMonthEnd = (Convert.ToDateTime(Today.ToString("yyyy-MM-01"))).AddDays(-1).ToString("yyyy-MM-dd");
            // In the first quarter m-3 is -3, so AddMonths steps back to October 1 of the previous
            // year, and the matching end is December 31.
            ViewBag.PrevQuarterStart = (new DateTime(Today.Year, 1, 1)).AddMonths(m - 3).ToString("yyyy-MM-01");
            ViewBag.PrevQuarterEnd = (new DateTime(Today.Year, 1, 1)).AddMonths(m).AddDays(-1).ToString("yyyy-MM-dd");
            return View("~/Views/charge/feechart.cshtml");
        }
    }
}
