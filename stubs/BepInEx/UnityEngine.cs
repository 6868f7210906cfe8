// Stand-in for UnityEngine: the engine's clock, which the host advances every frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }
}
