/*
 * The bot's texts by plugin and key. This program ships one language, English, and its texts are
 * the ones the callers give with their keys.
 */
namespace RSBot.Core;

public static class LanguageManager
{
    public static string GetLangBySpecificKey(string plugin, string key, string fallback) => fallback;
}
