/// <summary>
/// Enumerates four states: idle, moving, scared and dead.
/// </summary>
internal enum States
{
    IDLE,
    MOVING,
    SCARED,
    DEAD
}
