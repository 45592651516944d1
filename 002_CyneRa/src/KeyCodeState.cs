/// <summary>
/// The state of one key in DesktopInputManager.keyStates. A key that is set down becomes held on
/// the next frame, and up becomes off. The test tools set Pressed, Up and Hold, which are the same
/// states under their names.
/// </summary>
public enum KeyCodeState
{
    off,
    down,
    held,
    up,
    Pressed = down,
    Hold = held,
    Up = up
}
