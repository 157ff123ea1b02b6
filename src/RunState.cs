public enum RunState
{
    Idle,
    Running
}
