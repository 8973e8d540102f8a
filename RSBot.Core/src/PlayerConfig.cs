/*
 * The settings of the character in game, kept as "key=value" lines in
 * User/<profile>/<character>.rs under the bot's folder. Load runs when a character is loaded; until
 * then the values live in memory only.
 */
using System.ComponentModel;
using System.Globalization;

namespace RSBot.Core;

/// <summary>
/// Keeps one character's settings as strings in a dictionary, guarded by a lock on it. Load clears
/// the dictionary and reads the character's file. Get and GetArray parse stored text with the
/// type's TypeDescriptor converter, Set and SetArray store invariant-culture text, and Save writes
/// every pair back. Save does nothing until Load has set the path, so values set before then live
/// only in memory.
/// </summary>
public static class PlayerConfig
{
    private static readonly Dictionary<string, string> Values = new();
    private static string _path;

    public static void Load(string character)
    {
        lock (Values)
        {
            Values.Clear();
            _path = Path.Combine(Kernel.BasePath, "User", Kernel.Profile, character + ".rs");
            if (!File.Exists(_path))
                return;
            foreach (var line in File.ReadAllLines(_path))
            {
                var split = line.IndexOf('=');
                // Splits at the first '=', so "a=b=c" gives key a and value b=c; a line without
                // '=', or starting with one, is skipped.
                if (split > 0)
                    Values[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }
    }

    public static T Get<T>(string key, T defaultValue = default)
    {
        lock (Values)
        {
            if (!Values.TryGetValue(key, out var text))
                return defaultValue;
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                // Text the converter cannot parse, such as "abc" for an int, gives defaultValue
                // instead.
                return defaultValue;
            }
        }
    }

    public static void Set<T>(string key, T value)
    {
        lock (Values)
            Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static T[] GetArray<T>(string key, char delimiter = ',')
    {
        var text = Get(key, string.Empty);
        var converter = TypeDescriptor.GetConverter(typeof(T));
        // Empty parts are dropped, so "1,,2" gives two elements and a missing key an empty array;
        // unlike Get, an unparsable part throws.
        return text.Split([delimiter], StringSplitOptions.RemoveEmptyEntries)
            .Select(v => (T)converter.ConvertFromInvariantString(v)).ToArray();
    }

    public static void SetArray<T>(string key, IEnumerable<T> values, string delimiter = ",")
        => Set(key, string.Join(delimiter, values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));

    /// <summary>Writes the settings of the loaded character; with notify, says so in the log.</summary>
    public static void Save(bool notify = false)
    {
        lock (Values)
        {
            if (_path == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, Values.Select(v => v.Key + "=" + v.Value));
        }
        if (notify)
            Log.Debug("Player settings saved.");
    }
}
