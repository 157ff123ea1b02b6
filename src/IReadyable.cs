/// <summary>
/// Something a polling wait can ask whether it is ready.
/// </summary>
public interface IReadyable
{
    bool IsSet();
}
