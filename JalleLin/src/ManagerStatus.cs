/*
 * Lifecycle states of a managed account, each with a fixed explicit number.
 */
namespace JalleLin;

public enum ManagerStatus
{
    Waiting = 0,
    Starting = 1,
    OpeningBot = 2,
    Authenticating = 3,
    OpeningClient = 4,
    LoggingIn = 5,
    InGame = 6,
    Training = 7,
    Stopped = 8,
    Closed = 9,
    Disconnected = 10,
    Error = 11
}
