/*
 * Bundles an identifier, a name and seven string settings into one immutable record compared by
 * value.
 */
namespace ZenviTix.WebShell;
public sealed record AppearanceTheme(string Id,string Name,string Top,string Bottom,string Text,string Muted,string Accent,string Surface,string Edge);
