/*
 * The call-history database: a SQLite file beside settings.json in the user's EvroDor folder. The
 * program creates its schema at start, before the first use.
 */
using System.IO;
using EvroDor.Models;
using Microsoft.EntityFrameworkCore;

namespace EvroDor.Data;

public class AppDbContext : DbContext
{
    public DbSet<CallRecord> CallRecords => Set<CallRecord>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvroDor");
        Directory.CreateDirectory(folder);
        options.UseSqlite($"Data Source={Path.Combine(folder, "callhistory.db")}");
    }
}
