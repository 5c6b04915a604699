// Stand-in for Unity's 2D physics components (UnityEngine): they keep their shape settings; no
// physics runs.
namespace UnityEngine
{
    public sealed class Rigidbody2D : Component { }

    public sealed class BoxCollider2D : Behaviour
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
    }
}
