/*
 * Waits for a reply of one opcode. The predicate decides: Success completes the wait, Fail ends it
 * without completing, ConditionFailed keeps waiting for the next reply. A null predicate completes on
 * the first reply.
 */
namespace RSBot.Core.Network;

public enum AwaitCallbackResult
{
    Success,
    Fail,
    ConditionFailed
}

public delegate AwaitCallbackResult AwaitCallbackPredicate(Packet packet);

public class AwaitCallback
{
    private readonly AwaitCallbackPredicate _predicate;
    private readonly ManualResetEventSlim _closed = new(false);

    public AwaitCallback(AwaitCallbackPredicate predicate, ushort responseOpcode)
    {
        _predicate = predicate;
        ResponseOpcode = responseOpcode;
    }

    public ushort ResponseOpcode { get; }
    public bool IsCompleted { get; private set; }
    public bool IsClosed => _closed.IsSet;

    public void AwaitResponse(int milliseconds = 5000)
    {
        _closed.Wait(milliseconds);
        PacketManager.RemoveCallback(this);
    }

    internal void Invoke(Packet packet)
    {
        if (IsClosed)
            return;

        var result = _predicate?.Invoke(packet) ?? AwaitCallbackResult.Success;
        if (result == AwaitCallbackResult.ConditionFailed)
            return;

        IsCompleted = result == AwaitCallbackResult.Success;
        _closed.Set();
    }
}
