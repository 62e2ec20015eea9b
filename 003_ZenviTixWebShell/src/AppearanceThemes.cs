namespace ZenviTix.WebShell;

public static class AppearanceThemes
{
    public static IReadOnlyList<AppearanceTheme> All { get; } = new AppearanceTheme[]
    {
        new(
            Id: "original",
            Name: "Midnight",
            BackgroundTop: "#123E64",
            BackgroundBottom: "#091D35",
            Text: "#FFFFFF",
            Divider: "#BED4E9",
            Accent: "#E52B42",
            SelectedArticle: "#17496D",
            MutedText: "#9AB4C9"),
        new(
            Id: "pearl",
            Name: "Pearl",
            BackgroundTop: "#FAFBFD",
            BackgroundBottom: "#DDE5EE",
            Text: "#24364B",
            Divider: "#52657A",
            Accent: "#7E98B4",
            SelectedArticle: "#FFFFFF",
            MutedText: "#A8BACB"),
        new(
            Id: "linen",
            Name: "Linen",
            BackgroundTop: "#FCF8F0",
            BackgroundBottom: "#E9DFCF",
            Text: "#493D32",
            Divider: "#716350",
            Accent: "#C68E6C",
            SelectedArticle: "#FFFCF6",
            MutedText: "#C5B79F"),
        new(
            Id: "sage",
            Name: "Sage",
            BackgroundTop: "#F0F7F1",
            BackgroundBottom: "#D6E7DC",
            Text: "#284A3D",
            Divider: "#536F62",
            Accent: "#7AA98C",
            SelectedArticle: "#FAFDF9",
            MutedText: "#A6C3B0"),
        new(
            Id: "sky",
            Name: "Daybreak",
            BackgroundTop: "#EEF8FF",
            BackgroundBottom: "#CFE5F4",
            Text: "#214760",
            Divider: "#4C718A",
            Accent: "#69B7DE",
            SelectedArticle: "#F9FDFF",
            MutedText: "#97C1DA"),
        new(
            Id: "lilac",
            Name: "Lilac Rose",
            BackgroundTop: "#FBF3FC",
            BackgroundBottom: "#E9D9EF",
            Text: "#57345F",
            Divider: "#806487",
            Accent: "#DB8FAF",
            SelectedArticle: "#FFF8FC",
            MutedText: "#CBAFD5"),
    };

    public static AppearanceTheme Find(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? All[0];
}
