/*
 * Adds one row to every mapped entity type, with each string property set to j24, expects 15 rows
 * saved and removes them, then checks that the root redirects to /install.
 */
using Microsoft.EntityFrameworkCore;

namespace App.Tests;

[Collection("app")]
public class StartTests
{
    [Fact]
    public async Task J24_start_migrates_the_database_and_serves_install()
    {
        using (var db = new Models.MyContext())
        {
            // every table the models map to exists and takes a row
            foreach (var type in db.Model.GetEntityTypes())
            {
                // Only string properties are set; all others keep their CLR defaults.
                var row = Activator.CreateInstance(type.ClrType);
                foreach (var p in type.GetProperties().Where(p => p.ClrType == typeof(string)))
                {
                    p.PropertyInfo.SetValue(row, "j24");
                }
                db.Add(row);
            }
            Assert.Equal(15, db.SaveChanges());
            // The tracked entries are just the rows added above, so removing them leaves the
            // tables as they were.
            db.RemoveRange(db.ChangeTracker.Entries().Select(e => e.Entity).ToList());
            db.SaveChanges();
        }
        var client = AppFixture.Client(AppFixture.Admin);
        var root = await client.GetAsync("/");
        Assert.Equal("/install", root.Headers.Location.ToString());
        Assert.Contains("ihost", await AppFixture.Get(client, "/install"));
    }
}
