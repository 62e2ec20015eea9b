/*
 * Spreads accounts over five placeholder colours. A stored in-range colour wins; otherwise the
 * first Guid byte mod 5 is used, so byte 7 gives 2.
 */
namespace ZenviTix.WebShell;

public static class PlaceholderPalette
{
    public const int Count=5;
    public static int Index(WebAccount account)=>account.PlaceholderColor is{} value and>=0 and<Count?
        value:account.Id.ToByteArray()[0]%Count;
    public static int Next(IEnumerable<WebAccount> accounts)
    {
        var counts=new int[Count];
        foreach(var item in accounts)counts[Index(item)]++;
        // IndexOf returns the first minimum, so ties go to the lowest index, and no accounts gives
        // 0.
        return Array.IndexOf(counts,counts.Min());
    }
}

public sealed record PortableMailbox(
 Guid Id,string Provider,string Name,string Email,string CustomName,bool? SavePasswords,
 int? PlaceholderColor,byte[]? Image,SavedLogin? Login,string? WebmailUrl=null,string? LoginOrigin=null,string? RouteId=null);
