/*
 * Defines six built-in color themes and looks one up by id. Each theme gives hex colors for a
 * gradient's top and bottom, text, edges, accent, surface and muted tones. An unknown id falls
 * back to the first theme, so a lookup never yields null.
 */
namespace ZenviTix.WebShell;

public static class AppearanceThemes
{
    /// <summary>
    /// Order matters here. Entry 0 ("original", shown as Midnight) is the fallback, and ids must
    /// stay unique because Find takes the first match.
    /// </summary>
    public static IReadOnlyList<AppearanceTheme> All { get; } = new AppearanceTheme[]
    {
        new(
            Id: "original",
            Name: "Midnight",
            Top: "#123E64",
            Bottom: "#091D35",
            Text: "#FFFFFF",
            Edge: "#BED4E9",
            Accent: "#E52B42",
            Surface: "#17496D",
            Muted: "#9AB4C9"),
        new(
            Id: "pearl",
            Name: "Pearl",
            Top: "#FAFBFD",
            Bottom: "#DDE5EE",
            Text: "#24364B",
            Edge: "#52657A",
            Accent: "#7E98B4",
            Surface: "#FFFFFF",
            Muted: "#A8BACB"),
        new(
            Id: "linen",
            Name: "Linen",
            Top: "#FCF8F0",
            Bottom: "#E9DFCF",
            Text: "#493D32",
            Edge: "#716350",
            Accent: "#C68E6C",
            Surface: "#FFFCF6",
            Muted: "#C5B79F"),
        new(
            Id: "sage",
            Name: "Sage",
            Top: "#F0F7F1",
            Bottom: "#D6E7DC",
            Text: "#284A3D",
            Edge: "#536F62",
            Accent: "#7AA98C",
            Surface: "#FAFDF9",
            Muted: "#A6C3B0"),
        new(
            Id: "sky",
            Name: "Daybreak",
            Top: "#EEF8FF",
            Bottom: "#CFE5F4",
            Text: "#214760",
            Edge: "#4C718A",
            Accent: "#69B7DE",
            Surface: "#F9FDFF",
            Muted: "#97C1DA"),
        new(
            Id: "lilac",
            Name: "Lilac Rose",
            Top: "#FBF3FC",
            Bottom: "#E9D9EF",
            Text: "#57345F",
            Edge: "#806487",
            Accent: "#DB8FAF",
            Surface: "#FFF8FC",
            Muted: "#CBAFD5"),
    };

    /// <summary>
    /// The comparison is ordinal and case-sensitive. For example, "sage" returns Sage, but "Sage"
    /// returns Midnight. A null id matches no entry and also yields All[0].
    /// </summary>
    public static AppearanceTheme Find(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? All[0];
}
