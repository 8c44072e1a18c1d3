// Stand-in for the engine (UnityEngine), which is not served here: a plain base class for
// components, a named object, and a clock that the host sets each frame.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class GameObject
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public string name { get; set; }
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }
}
