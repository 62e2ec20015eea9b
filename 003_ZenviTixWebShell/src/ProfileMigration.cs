/*
 * Copies one legacy profile store into a new destination once, picking the legacy root whose saved
 * accounts hold the most email addresses. Candidates are loaded through AccountCatalog, copied
 * into a temporary sibling directory, verified there, then moved into place; legacy directories
 * are only read.
 */
using System.IO;
using System.Linq;
namespace ZenviTix.WebShell;

public static class ProfileMigration
{
    public static void Ensure(string destination, IEnumerable<string> legacyRoots)
    {
        if (Directory.Exists(destination)) return;
        var sources = legacyRoots.Distinct(StringComparer.OrdinalIgnoreCase).Where(p=>Directory.Exists(Path.Combine(p,"settings")))
            .Select(p=>(Path:p,State:new AccountCatalog(new(Path.Combine(p,"settings"))).Load()))
            .ToArray();
        // Ranks by accounts with a non-blank email, then by total accounts: a root with 2 emailed
        // accounts beats one with 1 emailed and 3 blank.
        var winner = sources.OrderByDescending(c=>c.State.Accounts.Count(a=>!string.IsNullOrWhiteSpace(a.Email)))
            .ThenByDescending(c=>c.State.Accounts.Count).FirstOrDefault();
        // With no candidate sources the default tuple has a null Path, so an empty destination is
        // created.
        if(winner.Path is null){ Directory.CreateDirectory(destination); return; }
        var ids = winner.State.Accounts.Select(a=>a.Id).ToHashSet();
        // Aborts before any write if another store holds an emailed account whose Id the winner
        // lacks.
        if(sources.Any(c=>c.State.Accounts.Any(a=>!string.IsNullOrWhiteSpace(a.Email) && !ids.Contains(a.Id))))
            throw new InvalidDataException("Multiple saved account stores need recovery. No profiles were changed.");
        var temp = destination + ".migration-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temp);
        try
        {
            CopyTree(winner.Path, temp);
            if(!new AccountCatalog(new(Path.Combine(temp,"settings"))).Load().Accounts.Select(a=>a.Id).SequenceEqual(winner.State.Accounts.Select(a=>a.Id)))
                throw new InvalidDataException("Account migration verification failed.");
            File.WriteAllText(Path.Combine(temp,"storage-migration.txt"),"InboxCabin physical storage v1. Original store retained. "+DateTimeOffset.UtcNow.ToString("O"));
            // The move comes last, so destination appears only when complete; on any failure the
            // catch deletes the temporary copy.
            Directory.Move(temp,destination);
        }
        catch { try { Directory.Delete(temp, true); } catch { } throw; }
    }
    private static void CopyTree(string source,string destination)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Profile migration does not follow filesystem links.");
        Directory.CreateDirectory(destination);
        foreach(var f in Directory.EnumerateFiles(source))
        {
            if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unexpected profile link.");
            // Exclusive sharing fails the copy if another process has the file open, CreateNew
            // refuses an existing target, and Flush(true) forces data to disk before the move.
            using var input=new FileStream(f,FileMode.Open,FileAccess.Read,FileShare.None);
            using var output=new FileStream(Path.Combine(destination,Path.GetFileName(f)),FileMode.CreateNew,FileAccess.Write,FileShare.None);
            input.CopyTo(output); output.Flush(true);
        }
        foreach(var d in Directory.EnumerateDirectories(source)) CopyTree(d,Path.Combine(destination,Path.GetFileName(d)));
    }
}
