/*
 * Serves JSON to selection widgets for schools, grades, classes and students. select stores the
 * user's last pick in a cookie. tree and classes read that cookie back and rebuild a school
 * hierarchy, so a saved pick is echoed only while it still exists. students returns a page of
 * students for an organ or a class, optionally with a paid-fee balance. query returns a capped
 * list or search results for one organ. Every action shares the controller's db context and
 * filters its queries by _wkey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.Data;
using Wlniao.i;
using Models;
namespace App.Controllers
{
    public class ajaxController : iController
    {
        /// <summary>
        /// One context per controller instance, shared by every action below; each query filters on
        /// _wkey.
        /// </summary>
        protected MyContext db = new MyContext();
        /// <summary>
        /// Adds nothing beyond the base class; it is a place to hook per-action logic.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
        }
        /// <summary>
        /// Only one cookie is written per call: tree wins over organ, and organ wins over classes.
        /// A request carrying none of them still returns state true.
        /// </summary>
        public IActionResult select()
        {
            if (this.Request.Query.ContainsKey("tree"))
            {
                this.Response.Cookies.Append("select_tree", this.Request.Query["tree"].ToString());
            }
            else if (this.Request.Query.ContainsKey("organ"))
            {
                this.Response.Cookies.Append("select_organ", this.Request.Query["organ"].ToString());
            }
            else if (this.Request.Query.ContainsKey("classes"))
            {
                this.Response.Cookies.Append("select_classes", this.Request.Query["classes"].ToString());
            }
            return Json(new { state = true });
        }
        public IActionResult tree()
        {
            // An explicit term query value takes priority; otherwise the loop below picks a
            // default.
            string term = GetRequest("term", "");
            string se_select = GetCookies("select_tree");
            bool is_in_term = false;//当前选中的选项在term数组中是否存在
            List<object> terms = new List<object>();
            // Terms are ordered newest year first, then highest term number, and those with
            // negative state are excluded.
            foreach (var t in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
            {
                // The first term with state 1 in that order becomes the default. For example, with
                // 2021/2 and 2020/1 both at state 1, 2021/2 is chosen.
                if (t.state == 1 && string.IsNullOrEmpty(term))
                {
                    term = t.id;
                }
                terms.Add(new { id = t.id, name = t.name, year = t.year, term = t.term, remark = t.remarks });
            }

            List<object> list = new List<object>();
            List<Wlniao.i.Enum> parameter = Wlniao.i.Enum.GetList(this.icommon, "Grade");
            // Without Grade enum entries or a resolved term, no tree is built, but the term list
            // is still returned.
            if (parameter != null && parameter.Count > 0 && string.IsNullOrEmpty(term) == false)
            {
                string organ = GetRequest("organ", "");
                List<Wlniao.i.Organ> schools = new List<Wlniao.i.Organ>();
                // With no organ given, all organs for _sid are listed. An unknown organ id leaves
                // the list empty.
                if (string.IsNullOrEmpty(organ))
                {
                    schools = Wlniao.i.Organ.GetList(this.icommon, this._sid);
                }
                else
                {
                    Wlniao.i.Organ os = Wlniao.i.Organ.Get(this.icommon, organ);
                    if (os != null)
                    {
                        schools.Add(os);
                    }
                }
                foreach (var school in schools)
                {
                    var classes = db.Classes.Where(a => a.wkey == _wkey && a.organ == school.id && a.state == 1).ToList();
                    if (classes.Count > 0)
                    {
                        List<object> grades = new List<object>();
                        // These are the school's active class ids, used to restrict the grade
                        // records queried below.
                        IEnumerable<string> classids = classes.Select(a => a.id);
                        foreach (var grade in parameter)
                        {
                            List<object> cls = new List<object>();
                            // The leaf id is the Grade record id, not the class id, so the cookie
                            // saved by select holds a Grade id here.
                            foreach (Models.Grade i in db.Grade.Where(a => classids.Contains(a.classes) == true && a.term == term && a.grade == grade.key))
                            {
                                // Looks up the class name in the already loaded list rather than
                                // querying again; it is null if no class matches.
                                string name = classes.Where(a => a.id == i.classes).Select(a => a.name).FirstOrDefault();
                                // For school "s1", grade key "7" and record "g9", the path is
                                // ["s1", "s1-7", "g9"]. Prefixing the grade key with the school id
                                // keeps grade nodes distinct across schools.
                                cls.Add(new { id = i.id, value = name, name = school.name + "/" + grade.label + "/" + name, path = new string[] { school.id, school.id + "-" + grade.key, i.id } });
                                // The cookie value is checked against the rebuilt tree, so a pick
                                // from another term or a removed class is not echoed back.
                                if (i.id == se_select)
                                {
                                    is_in_term = true;
                                }
                            }
                            // Grades with no records are dropped, and schools with no grades are
                            // dropped below.
                            if (cls.Count > 0)
                            {
                                grades.Add(new { id = school.id + "-" + grade.key, value = grade.label, children = cls, path = new string[] { school.id, school.id + "-" + grade.key } });
                            }
                        }
                        if (grades.Count > 0)
                        {
                            list.Add(new { id = school.id, value = school.name, name = school.name, children = grades, path = new string[] { school.id } });
                        }
                    }
                }
            }
            return Json(new { state = true, msg = "success", sterm = term, terms = terms, tree = list, select = (is_in_term ? se_select : "") });
        }
        public IActionResult classes()
        {
            // Term resolution matches tree, but the term is only returned as sterm; the class list
            // below does not filter by it.
            string term = GetRequest("term", "");
            string se_select = GetCookies("select_classes");
            bool is_in_term = false;//当前选中的选项在term数组中是否存在
            List<object> terms = new List<object>();
            foreach (var t in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
            {
                if (t.state == 1 && string.IsNullOrEmpty(term))
                {
                    term = t.id;
                }
                terms.Add(new { id = t.id, name = t.name, year = t.year, term = t.term, remark = t.remarks });
            }
            string organ = GetRequest("organ", "");
            List<Wlniao.i.Organ> schools = new List<Wlniao.i.Organ>();
            if (string.IsNullOrEmpty(organ))
            {
                schools = Wlniao.i.Organ.GetList(this.icommon, this._sid);
            }
            else
            {
                Wlniao.i.Organ os = Wlniao.i.Organ.Get(this.icommon, organ);
                if (os != null)
                {
                    schools.Add(os);
                }
            }
            List<object> list = new List<object>();
            foreach (var school in schools)
            {
                var classes = db.Classes.Where(a => a.wkey == _wkey && a.organ == school.id && a.state == 1).ToList();
                if (classes.Count > 0)
                {
                    List<object> cls = new List<object>();
                    foreach (var c in classes)
                    {
                        // Leaves here are class ids, two levels deep: school, then class.
                        cls.Add(new { id = c.id, value = c.name, name = school.name + "/" + c.name, path = new string[] { school.id, c.id } });
                        // The saved pick is echoed only if it is one of the listed active classes.
                        if (c.id == se_select)
                        {
                            is_in_term = true;
                        }
                    }
                    if (cls.Count > 0)
                    {
                        list.Add(new { id = school.id, value = school.name, name = school.name, children = cls, path = new string[] { school.id } });
                    }
                }
            }
            return Json(new { state = true, msg = "success", sterm = term, terms = terms, tree = list, select = (is_in_term ? se_select : "") });
        }
        /// <summary>
        /// 获取班级下面的学生
        /// </summary>
        public IActionResult students()
        {
            string organ = GetRequest("organ", "");
            string classes = GetRequest("classes", "");
            // Only the exact string "true" turns on balance computation.
            bool select_balance = GetRequest("balance", "") == "true";
            if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
            {
                // This error response has a msg but no state or pager fields.
                return Json(new { msg = "未指定要获取的Organ" });
            }
            Pager<object> pager = new Pager<object>
            {
                index = GetRequestInt("page"),
                size = GetRequestInt("rows")
            };
            // A missing or zero rows value yields one page of up to 100000 rows.
            if (GetRequestInt("rows") == 0)
            {
                pager.size = 100000;
            }
            if (string.IsNullOrEmpty(classes))
            {
                // This is the organ-wide branch, used when no class is given: students with state
                // below 2 who are not deleted.
                var query = db.Student.Where(a => a.wkey == _wkey && a.organ == organ && a.state < 2 && a.del == 0);
                pager.total = query.Count();
                // Page 1 skips 0 rows; page 3 with size 20 skips 40.
                foreach (var row in query.OrderByDescending(c => c.classes).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                {
                    // Sums the student's paid RetainerFee amounts in two-decimal form, so 12.5
                    // becomes "12.50". This runs one query per row, and the balance is an empty
                    // string when not requested.
                    string balance = select_balance ? db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.id && a.ispay == 1).Sum(a => a.amount).ToString("F2") : "";
                    pager.rows.Add(new { id = row.id, name = row.name, value = row.name, pinying = row.pinying, sid = row.studentid, balance = balance });
                }
            }
            else
            {
                // The class branch lists enrolment rows; the join with Student drops deleted
                // students, newest enrolment first.
                var query = (from e in db.Entrance
                                 join s in db.Student on e.student equals s.id
                                 where e.wkey == _wkey && e.classes == classes && s.del == 0
                                 select e);
                pager.total = query.Count();
                foreach (var row in query.OrderByDescending(c => c.create).Skip(pager.skip).Take(pager.size).ToList())
                {
                    // The student is reloaded under _wkey, because the join does not filter the
                    // student's wkey.
                    var student = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                    if (student == null)
                    {
                        // If that reload finds nothing, a placeholder with empty name and student
                        // id keeps the row in the page.
                        student = new Models.Student { id = row.student, name = "", studentid = "" };
                    }
                    string balance = select_balance ? db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2") : "";
                    pager.rows.Add(new { id = student.id, name = student.name, value = student.name, pinying = student.pinying, sid = student.studentid, balance = balance });
                }
            }
            return Json(pager);

        }
        public IActionResult query()
        {
            string organ = GetRequest("organ", "");
            List<object> list = new List<object>();
            if (string.IsNullOrEmpty(organ) == false)
            {
                // This base filter is reused in both branches; the key branch extends it rather
                // than replacing it.
                Expression<Func<Models.Student, bool>> expression = (c => c.wkey == _wkey && c.del == 0 && c.state < 2 && c.organ == organ);
                string key = GetRequest("key", "");
                if (string.IsNullOrEmpty(key))
                {
                    // With no key, the full list is returned only when the organ has fewer than
                    // 200 matching students; otherwise the result is empty, so the caller must
                    // search.
                    if (db.Student.Count(expression) < 200)
                    {
                        foreach (var s in db.Student.Where(expression).ToList())
                        {
                            list.Add(new { id = s.id, name = s.name, pinying = s.pinying, studentid = s.studentid });
                        }
                    }
                }
                else
                {
                    // The pinyin match strips spaces from the stored value and compares it with
                    // the upper-cased key. For example, "ZHANG SAN" becomes "ZHANGSAN", which
                    // matches the key "zhangs". Name and student id are matched as given.
                    expression = expression.And(c => c.name.Contains(key) || c.studentid.Contains(key) || c.pinying.Replace(" ", "").Contains(key.ToUpper()));
                    // Search results are capped at 20 and have no ordering.
                    foreach (var s in db.Student.Where(expression).Take(20).ToList())
                    {
                        list.Add(new { id = s.id, name = s.name, pinying = s.pinying, studentid = s.studentid });
                    }
                }
            }
            // An empty or missing organ returns an empty array.
            return Json(list);
        }
    }
}
