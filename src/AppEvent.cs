/// <summary>
/// Event ids for EventManager.
/// </summary>
public enum AppEvent
{
}
