// Stand-in for UnityEngine: the few types LanteRen calls, run by the stand-in host (StandIn.Host). Not Unity.
using StandIn;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public class Transform
    {
        public Vector3 position;
    }

    /// <summary>Scheduled calls run by name while the host lets time pass.</summary>
    public class MonoBehaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Scheduler.Add(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => Scheduler.Cancel(this, methodName);
    }
}
