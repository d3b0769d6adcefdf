// Stand-in for a module assembly of the engine, built on the stand-in API assembly: it receives
// the type that the API moves to another assembly.
namespace UnityEngine.Physics
{
    public class Collider : Component
    {
        public float radius = 0.5f;
    }
}
