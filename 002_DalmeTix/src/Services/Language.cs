/*
 * Holds the interface language as "mk" or "en", restoring it at construction from a text file in
 * local application data and writing it back on every selection.
 */
namespace DalmeTix.Services;

public sealed class Language
{
    private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmeTix", "language.txt");

    public string Code { get; private set; } = "mk";

    public Language()
    {
        try { if (File.Exists(settingsPath) && File.ReadAllText(settingsPath).Trim() == "en") Code = "en"; } catch { }
    }

    public string Text(string macedonian, string english) => Code == "mk" ? macedonian : english;
    public void Select(string code)
    {
        // Any value except "en" becomes "mk". File errors are swallowed, so the choice then lasts
        // only in memory.
        Code = code == "en" ? "en" : "mk";
        try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!); File.WriteAllText(settingsPath, Code); } catch { }
    }
}
