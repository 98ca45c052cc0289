// Stand-in for UnityEngine (not to be had here): only what the plugin, the replacements and the host call.
// There is no engine loop: the host creates objects with new and calls Awake, Update and Destroy itself.
using System;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Sprite
    {
        public string name;
        public byte[] texture; // the image it was made from
    }

    public class MonoBehaviour
    {
        public Transform transform = new Transform();

        // As Unity does when an object is destroyed: its own OnDestroy runs, whatever its access.
        public static void Destroy(MonoBehaviour obj) =>
            obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
    }

    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);

        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }
}
