/*
 * Lazily provides a shared Main instance, and replaces it when it is missing, disposed or being
 * disposed.
 */
namespace RSBot.Skills.Views;

internal class View
{
    private static Main _instance;
    public static Main Instance
    {
        get
        {
            if (_instance is null || _instance.IsDisposed || _instance.Disposing)
                _instance = new Main();

            return _instance;
        }
    }
}
