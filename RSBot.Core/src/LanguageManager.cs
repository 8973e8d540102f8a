/*
 * Translations of the bot's texts. They come from the language file User/Language.rsl under the
 * bot's folder, if there is one: "[Section]" lines, then "Key=Text" lines (keys before any section
 * are the general ones GetLang reads). A key the file lacks gives the fallback (GetLang: the key).
 */
namespace RSBot.Core;

public static class LanguageManager
{
    private static Dictionary<string, string> _texts;

    public static string GetLang(string key) => GetLangBySpecificKey(string.Empty, key, key);

    public static string GetLangBySpecificKey(string section, string key, string fallback)
        => Texts.TryGetValue(section + "/" + key, out var text) ? text : fallback;

    private static Dictionary<string, string> Texts
    {
        get
        {
            if (_texts != null)
                return _texts;
            var texts = new Dictionary<string, string>();
            var file = Path.Combine(Kernel.BasePath, "User", "Language.rsl");
            var section = string.Empty;
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : [])
            {
                var split = line.IndexOf('=');
                if (line.StartsWith("[") && line.TrimEnd().EndsWith("]"))
                    section = line.Trim().Trim('[', ']');
                else if (split > 0)
                    texts[section + "/" + line.Substring(0, split).Trim()] = line.Substring(split + 1);
            }
            return _texts = texts;
        }
    }
}
