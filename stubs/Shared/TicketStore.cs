// Part of the stand-in servers under stubs/ (not the real login or realm server): the folder the
// two stand-ins share join tickets through. The login stand-in writes one file per ticket, named
// by JoinTickets.StoreKey and holding JoinTicketRecord's fields (plus the character's name,
// faction and class); the realm stand-in takes a ticket by reading and deleting its file, so a
// ticket is used once, and refuses it past JoinTickets.Lifetime. The realm stand-in also writes
// there how many players it holds, which, with the tickets not yet used, is how full the login
// stand-in finds the realm.
using System.Globalization;
using Renvevik.Protocol.Platform;

namespace Renvevik.Stubs;

public sealed class TicketStore(string folder)
{
    /// <summary>The folder both stand-ins use unless told otherwise (--tickets).</summary>
    public static string DefaultFolder => Path.Combine(Path.GetTempPath(), "renvevik-stub-tickets");

    public void Put(string ticket, JoinTicketRecord record, string name, string faction, string classId)
    {
        Directory.CreateDirectory(folder);
        var lines = record.ToFields().Select(f => f.Key + "=" + f.Value)
            .Concat(["name=" + name, "faction=" + faction, "class=" + classId]);
        File.WriteAllLines(PathOf(ticket), lines);
    }

    /// <summary>The ticket's record and fields, once: null when it is malformed, unknown, used or expired.</summary>
    public (JoinTicketRecord Record, IReadOnlyDictionary<string, string?> Fields)? Take(string? ticket, DateTimeOffset now)
    {
        if (!JoinTickets.IsWellFormed(ticket)) return null;
        var path = PathOf(ticket!);
        var taken = Read(path, now);
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            return null;
        }
        return taken;
    }

    /// <summary>The tickets handed out and neither used nor expired.</summary>
    public int Outstanding(DateTimeOffset now) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*.ticket").Count(path => Read(path, now) is not null)
        : 0;

    /// <summary>How many players the realm stand-in holds, as it wrote it last; 0 before it has.</summary>
    public int Players
    {
        get
        {
            try
            {
                return int.Parse(File.ReadAllText(PlayersPath), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is IOException or FormatException)
            {
                return 0;
            }
        }
        set
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(PlayersPath, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    private string PlayersPath => Path.Combine(folder, "realm-players");

    private static (JoinTicketRecord Record, IReadOnlyDictionary<string, string?> Fields)? Read(string path, DateTimeOffset now)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (IOException)
        {
            return null;
        }
        var fields = lines.Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => (string?)p[1]);
        if (JoinTicketRecord.FromFields(fields) is not { } record) return null;
        var issued = DateTimeOffset.FromUnixTimeMilliseconds(record.IssuedAtUnixMs);
        return now - issued > JoinTickets.Lifetime ? null : (record, fields);
    }

    private string PathOf(string ticket) =>
        Path.Combine(folder, JoinTickets.StoreKey(ticket).Replace(':', '-') + ".ticket");

    internal static string Setting(string[] args, string option, string fallback)
    {
        int i = Array.IndexOf(args, option);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    internal static int IntSetting(string[] args, string option, int fallback) =>
        int.Parse(Setting(args, option, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
}
