/*
 * Exercises the term, grade, staff, class, student and enrolment endpoints as the admin, reading
 * results from the JSON responses and directly through MyContext. The static helpers CurrentTerm,
 * NewClass and NewStudent create records over HTTP, then look up the new id in the database, and
 * other test classes reuse them to build their own data. The tests share one database, so each
 * uses its own years, random class names or distinct student names to find its rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Models;
using static App.Tests.AppFixture;

namespace App.Tests;

[Collection("app")]
public class SchoolTests
{
    readonly HttpClient admin = AppFixture.Client(AppFixture.Admin);

    /// <summary>
    /// Posts the name/value pairs as a form and returns the parsed JSON response.
    /// </summary>
    async Task<JsonElement> Do(string path, params string[] pairs) => await AppFixture.Json(admin, path, Form(pairs));

    /// <summary>a new term made current</summary>
    public static async Task<string> CurrentTerm(HttpClient client, int year)
    {
        // The set call's response is not read, so the term is looked up afterwards as the newest
        // non-deleted term of that year (state >= 0), and do=use then makes it current.
        await AppFixture.Json(client, "/term?do=set", Form("year", year.ToString(), "term", "1"));
        using var db = new MyContext();
        var id = db.Term.Where(a => a.year == year && a.state >= 0).OrderByDescending(a => a.create).First().id;
        await AppFixture.Json(client, "/term?do=use", Form("id", id));
        return id;
    }
    public static async Task<string> NewClass(HttpClient client, string organ)
    {
        // Six hex characters of a fresh GUID keep the class name unique, so Single finds exactly
        // this class.
        var name = "班" + Guid.NewGuid().ToString("N")[..6];
        await AppFixture.Json(client, "/classes?do=set", Form("name", name, "organ", organ, "state", "1"));
        using var db = new MyContext();
        return db.Classes.Single(a => a.name == name).id;
    }
    public static async Task<string> NewStudent(HttpClient client, string name, string organ = AppFixture.School, string mobile = "")
    {
        // J8 expects the birth date 2019-05-06 to be derived from this fixed ID number; studentid
        // reuses the name.
        var res = await AppFixture.Json(client, "/student?do=set", Form("name", name, "sex", "1", "organ", organ, "idnumber", "110101201905061234", "studentid", name, "telnumber1", mobile));
        Assert.True(res.GetProperty("success").GetBoolean());
        using var db = new MyContext();
        // Names can repeat across tests in the shared database, so Single would not do; the row
        // with the greatest id is returned.
        return db.Student.Where(a => a.name == name).OrderBy(a => a.id).Last().id;
    }

    [Fact]
    public async Task J3_terms_one_current_and_not_deleted()
    {
        // An empty year is rejected with the year-not-chosen message.
        Assert.Equal("所属学年未选择，请选择", Message(await Do("/term?do=set", "year", "", "term", "1")));
        var first = await CurrentTerm(admin, 2031);
        var list = await AppFixture.Json(admin, "/term?do=list");
        Assert.Equal(first, list.GetProperty("defVal").GetString());
        Assert.Contains(list.GetProperty("rows").EnumerateArray(), a => a.GetProperty("name").GetString() == "2031年第1学期");
        // The current term cannot be deleted; once the 2032 term becomes current, the 2031 term
        // can be deleted and drops out of the pager.
        Assert.Equal("不能删除已激活的学期", Message(await Do("/term?do=del", "id", first)));
        var second = await CurrentTerm(admin, 2032);
        using (var db = new MyContext())
        {
            // Exactly one term of wkey 10001 has state 1, the one made current last.
            Assert.Equal(second, db.Term.Single(a => a.wkey == "10001" && a.state == 1).id);
        }
        Assert.True((await Do("/term?do=del", "id", first)).GetProperty("success").GetBoolean());
        var pager = await AppFixture.Json(admin, "/term?do=pager&page=1&rows=50");
        Assert.DoesNotContain(pager.GetProperty("rows").EnumerateArray(), a => a.GetProperty("id").GetString() == first);
    }

    [Fact]
    public async Task J4_grade_of_a_class_per_term()
    {
        var term = await CurrentTerm(admin, 2033);
        var cls = await NewClass(admin, AppFixture.School);
        Assert.True((await Do("/grade?do=set", "term", term, "classes", cls, "grade", "Grade-2")).GetProperty("success").GetBoolean());
        var pager = await AppFixture.Json(admin, "/grade?do=pager&school=" + AppFixture.School + "&term=" + term);
        // The grade pager's row id joins the class id and grade code, e.g. the class id followed
        // by ":Grade-2".
        Assert.Contains(pager.GetProperty("rows").EnumerateArray(), a => a.GetProperty("id").GetString() == cls + ":Grade-2");
        // a term later: the head count is this term's, and the previous term's grade of the class counts its own
        await Do("/entrance?do=set", "ids", await NewStudent(admin, "上期生"), "term", term, "classes", cls, "entertime", "2033-09-01");
        using (var db = new MyContext())
        {
            // The earlier term's grade record is aged by 100 in create so that it orders before
            // the grade set for the next term.
            db.Grade.Single(a => a.term == term && a.classes == cls).create -= 100;
            db.SaveChanges();
        }
        var next = await CurrentTerm(admin, 2036);
        await Do("/grade?do=set", "term", next, "classes", cls, "grade", "Grade-3");
        await Do("/entrance?do=set", "ids", await NewStudent(admin, "本期生一") + "," + await NewStudent(admin, "本期生二"), "term", next, "classes", cls, "entertime", "2036-09-01");
        var row = (await AppFixture.Json(admin, "/grade?do=pager&rows=100&school=" + AppFixture.School + "&term=" + next)).GetProperty("rows").EnumerateArray().Single(a => a.GetProperty("classes").GetString() == cls);
        // count is 2, only the students entered in the next term, and prevname reads 1 from the
        // class's grade in the earlier term.
        Assert.Equal((2, "1"), (row.GetProperty("count").GetInt32(), row.GetProperty("prevname").GetString()));
    }

    [Fact]
    public async Task J5_staff_set_list_delete()
    {
        // An empty name fails validation; a teacher-type staff member of organ-0003 is then listed
        // with the type label 教师.
        Assert.Equal("名称不能为空，请填写", Message(await Do("/staff?do=set", "name", "", "sex", "1", "type", "StaffType-JS", "organ", AppFixture.School)));
        Assert.True((await Do("/staff?do=set", "name", "王老师", "sex", "2", "type", "StaffType-JS", "organ", "organ-0003")).GetProperty("success").GetBoolean());
        var row = (await AppFixture.Json(admin, "/staff?do=pager&school=organ-0003")).GetProperty("rows")[0];
        Assert.Equal("教师", row.GetProperty("type").GetString());
        var id = row.GetProperty("id").GetString();
        Assert.Equal("王老师", (await AppFixture.Json(admin, "/staff?do=get&id=" + id)).GetProperty("name").GetString());
        // A Campus client is refused deletion, while the admin's deletion empties organ-0003's
        // pager.
        Assert.Equal("您暂无进行当前操作的权限", Message(await AppFixture.Json(Client(Campus), "/staff?do=del", Form("id", id))));
        await Do("/staff?do=del", "id", id);
        Assert.Equal(0, (await AppFixture.Json(admin, "/staff?do=pager&school=organ-0003")).GetProperty("total").GetInt32());
        using var db = new MyContext();
        // A staff row of another wkey, 10002, is inserted directly; the admin's delete calls it
        // invalid and its del flag stays 0.
        db.Staff.Add(new Staff { id = "staff-of-10002", wkey = "10002", organ = AppFixture.School, name = "他园老师", type = "StaffType-JS", position = "", avatar = "" });
        db.SaveChanges();
        Assert.Equal("要删除的记录无效", Message(await Do("/staff?do=del", "id", "staff-of-10002")));
        Assert.Equal(0, db.Staff.AsNoTracking().Single(a => a.id == "staff-of-10002").del);
    }

    [Fact]
    public async Task J7_classes_listed_per_school()
    {
        var east = await NewClass(admin, AppFixture.School);
        var west = await NewClass(admin, "organ-0003");
        await NewClass(admin, "organ-0003");
        await NewClass(admin, "organ-0003");
        // Only organ-0003's classes are listed, sorted by name in ordinal order, and a deleted
        // class leaves the list.
        var list = (await AppFixture.Json(admin, "/classes?do=pager&rows=100&school=organ-0003")).GetProperty("rows").EnumerateArray();
        var rows = list.Select(a => a.GetProperty("id").GetString()).ToList();
        Assert.Contains(west, rows);
        var names = list.Select(a => a.GetProperty("name").GetString()).ToList();
        Assert.Equal(names.OrderBy(a => a, StringComparer.Ordinal), names);
        Assert.DoesNotContain(east, rows);
        Assert.Equal("organ-0003", (await AppFixture.Json(admin, "/classes?do=get&id=" + west)).GetProperty("organ").GetString());
        await Do("/classes?do=del", "id", west);
        Assert.DoesNotContain((await AppFixture.Json(admin, "/classes?do=pager&rows=100&school=organ-0003")).GetProperty("rows").EnumerateArray(), a => a.GetProperty("id").GetString() == west);
    }

    [Fact]
    public async Task J8_students_validated_and_locked()
    {
        using (var db = new MyContext())
        {
            // Counting before and after shows that the failed validation stored no student.
            var before = db.Student.Count();
            Assert.Equal("姓名不能为空，请填写", Message(await Do("/student?do=set", "name", "", "sex", "1", "organ", AppFixture.School, "idnumber", "1", "studentid", "1")));
            Assert.Equal(before, db.Student.Count());
        }
        var id = await NewStudent(admin, "赵小飞");
        using (var db = new MyContext())
        {
            var s = db.Student.Single(a => a.id == id);
            Assert.Equal((2019, 5, 6), (s.birthdayyear, s.birthdaymonth, s.birthdayday));
            Assert.StartsWith("ZXF:", s.pinying);
        }
        // Once locked, delete is refused, an edit leaves the name unchanged and the pager marks
        // islock as 1.
        await Do("/student?do=lock", "id", id);
        Assert.Equal("记录已上锁，禁止删除", Message(await Do("/student?do=del", "id", id)));
        await Do("/student?do=set", "id", id, "name", "改名", "sex", "1", "organ", AppFixture.School, "idnumber", "1", "studentid", "1");
        Assert.Equal("赵小飞", (await AppFixture.Json(admin, "/student?do=get&id=" + id)).GetProperty("name").GetString());
        var pager = await AppFixture.Json(admin, "/student?do=pager&school=" + AppFixture.School + "&key=赵小飞");
        Assert.Equal(1, pager.GetProperty("rows")[0].GetProperty("islock").GetInt32());
        var west = await NewStudent(admin, "西园赵小飞", "organ-0003");
        // A teacher client may not read a student of organ-0003.
        Assert.Equal("您暂无进行当前操作的权限", Message(await AppFixture.Json(Client(Teacher), "/student?do=get&id=" + west)));
    }

    [Fact]
    public async Task J9_enrolment_one_class_per_term()
    {
        var term = await CurrentTerm(admin, 2034);
        var one = await NewClass(admin, AppFixture.School);
        var two = await NewClass(admin, AppFixture.School);
        var student = await NewStudent(admin, "钱小一");
        // Enrolling through /student?do=entrance passes no term, yet the row is later found under
        // the current term, so a second class in that term is refused.
        Assert.True((await Do("/student?do=entrance", "ids", student, "classes", one, "entertime", "2034-09-01")).GetProperty("success").GetBoolean());
        Assert.Equal("学员 钱小一 已入学本园的其他班级，如需修改请先从列表中移除",
            Message(await Do("/entrance?do=set", "ids", student, "term", term, "classes", two, "entertime", "2034-09-01")));
        var row = (await AppFixture.Json(admin, "/entrance?do=pager&term=" + term + "&classes=" + one)).GetProperty("rows")[0];
        var id = row.GetProperty("id").GetString();
        // Locking an entrance row is refused for a teacher, and a locked row cannot be removed.
        Assert.Equal("您暂无进行当前操作的权限", Message(await AppFixture.Json(Client(Teacher), "/entrance?do=lock", Form("id", id))));
        await Do("/entrance?do=lock", "id", id);
        Assert.Equal("记录已上锁，禁止移除", Message(await Do("/entrance?do=remove", "id", id)));
    }

    [Fact]
    public async Task J10_pickers_find_students_and_classes()
    {
        var term = await CurrentTerm(admin, 2035);
        var cls = await NewClass(admin, AppFixture.School);
        await Do("/grade?do=set", "term", term, "classes", cls, "grade", "Grade-1");
        var student = await NewStudent(admin, "孙悟空");
        await Do("/student?do=entrance", "ids", student, "classes", cls, "entertime", "2035-09-01");
        // swk is the pinyin initials of 孙悟空, so the picker finds the student by initials.
        var found = await AppFixture.Json(admin, "/ajax/query?organ=" + AppFixture.School + "&key=swk");
        Assert.Equal(student, found[0].GetProperty("id").GetString());
        var tree = await AppFixture.Get(admin, "/ajax/tree?organ=" + AppFixture.School);
        // The tree holds a node whose id joins the organ and the grade code.
        Assert.Contains(AppFixture.School + "-Grade-1", tree);
        Assert.Contains(cls, await AppFixture.Get(admin, "/ajax/classes?organ=" + AppFixture.School));
        Assert.Contains(student, await AppFixture.Get(admin, "/ajax/students?classes=" + cls));
    }
}
