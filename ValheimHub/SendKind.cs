/*
 * Outcome categories that QueueEngine.Apply switches on after each send.
 */
namespace ValheimHub
{
    public enum SendKind
    {
        Success,
        Adopt,
        Retryable,
        Terminal,
        StaleRun,
    }
}
