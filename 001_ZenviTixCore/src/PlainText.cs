using System.Net;
using System.Text.RegularExpressions;

namespace ZenviTix.Core;

/// <summary>
/// Turns an HTML mail body into plain text.
/// Deliberately simple — this is a read-only preview; the provider’s website still shows the
/// message faithfully.
/// </summary>
public static class PlainText
{
    public static string FromHtml(string html)
    {
        var timeout = TimeSpan.FromSeconds(1);
        try
        {
            var text = Regex.Replace(html, @"<(script|style|head)\b[^>]*>.*?</\1\s*>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline, timeout);
            text = Regex.Replace(text, @"</?(p|div|br|tr|li|h[1-6])\b[^>]*>", "\n",
                RegexOptions.IgnoreCase | RegexOptions.Singleline, timeout);
            text = Regex.Replace(text, @"<[^>]*>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline, timeout);
            return WebUtility.HtmlDecode(text).Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            return "This HTML message could not be converted to plain text. Read it using your provider’s website.";
        }
    }
}
