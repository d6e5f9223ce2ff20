// Stand-in for the engine's Time (placeholder until the core stand-in lands; its author replaces this file).
namespace UnityEngine
{
    public static class Time
    {
        public static float time, unscaledTime, deltaTime = 1f / 60f, unscaledDeltaTime = 1f / 60f, fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
    }
}
