using UnityEngine;

namespace Moonmail2.Tests
{
    // Starts the game as Unity would find it in the scene: a GameObject carrying the start component.
    public static class TestGame
    {
        public static GameObject Start() => Start(RuntimePlatform.LinuxPlayer);

        public static GameObject Start(RuntimePlatform platform)
        {
            Player.Reset();
            Player.SetPlatform(platform);
            var go = new GameObject("Moonmail2");
            go.AddComponent<MM2Game>();
            Player.Frames(2);
            return go;
        }
    }
}
