/*
 * Three activity event kinds with explicit values one to three, so the default zero matches no
 * member.
 */
namespace Lightning.WPF.Enums
{
    public enum ActivityEventType
    {
        Started = 1,
        Completed = 2,
        InProgress = 3,
    }
}
