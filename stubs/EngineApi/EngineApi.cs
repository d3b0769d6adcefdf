// Stand-in for the API assembly of the engine that hosts the updater (UnityEngine.dll), not the
// engine itself: the compatibility attribute that the updater stamps, and a small API whose
// obsolete types and members each declare one update rule ("message -> TARGET") with the types
// and members they point to. An obsolete member throws, as if it had gone from the engine, so
// that running an updated assembly shows that its calls reach the targets.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityAPICompatibilityVersionAttribute : Attribute
    {
        public UnityAPICompatibilityVersionAttribute(string version)
        {
        }
    }

    public class Component
    {
    }

    public class Rigidbody : Component
    {
    }

    // Type rule: replaced by another type.
    [Obsolete("Use Sprite -> Sprite")]
    public class Icon
    {
        public string Name
        {
            get { throw Gone.Member(); }
        }
    }

    public class Sprite
    {
        public string Name
        {
            get { return "sprite"; }
        }
    }

    // Type rule: moved to another assembly.
    [Obsolete("Moved to the physics module -> [EngineModule] UnityEngine.Physics.Collider")]
    public class Collider : Component
    {
        public float radius;
    }

    public class GameObjectBase
    {
        public int GetCount()
        {
            return 3;
        }
    }

    public class GameObject : GameObjectBase
    {
        public int extent = 7;

        [Obsolete("Renamed -> extent")]
        public int size;

        public string Caption
        {
            get { return "caption"; }
        }

        [Obsolete("Renamed -> Caption")]
        public string Title
        {
            get { throw Gone.Member(); }
        }

        public event EventHandler Pressed;

        [Obsolete("Renamed -> Pressed")]
        public event EventHandler Clicked
        {
            add { throw Gone.Member(); }
            remove { throw Gone.Member(); }
        }

        public bool HasPressedHandlers
        {
            get { return Pressed != null; }
        }

        // Member rule: a plain rename.
        [Obsolete("Renamed -> Redraw")]
        public int Refresh()
        {
            throw Gone.Member();
        }

        public int Redraw()
        {
            return 1;
        }

        // Member rule: an instance method that becomes a static extension method.
        [Obsolete("Now an extension -> UnityEngine.GameObjectExtensions.Resize(UnityEngine.GameObject, System.Single)")]
        public float Scale(float factor)
        {
            throw Gone.Member();
        }

        // Method retarget: becomes a method of the first parameter's type.
        [Obsolete("The holder attaches -> UnityEngine.Holder.Attach(UnityEngine.GameObject, System.Int32, System.Int32)")]
        public int AttachTo(Holder holder, int slot, int count)
        {
            throw Gone.Member();
        }

        // Property get to generic method.
        [Obsolete("Use GetComponent -> GetComponent<UnityEngine.Rigidbody>()")]
        public Rigidbody rigidbody
        {
            get { throw Gone.Member(); }
        }

        public T GetComponent<T>() where T : Component, new()
        {
            return new T();
        }

        // String-based method to generic method.
        [Obsolete("Use the generic form -> AddComponent<T>()")]
        public Component AddComponent(string className)
        {
            throw Gone.Member();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return new T();
        }

        // Removed member: calls to it are dropped.
        [Obsolete("No longer needed -> *")]
        public void Flush()
        {
            throw Gone.Member();
        }

        // Type change: the count is an int now, as GameObjectBase.GetCount returns it.
        [Obsolete("Returns an int now -> System.Int32")]
        public new long GetCount()
        {
            throw Gone.Member();
        }

        // Signature change: the name parameter is gone.
        [Obsolete("The name is no longer used -> Configure(System.Int32, System.Boolean)")]
        public int Configure(int layer, string name, bool active)
        {
            throw Gone.Member();
        }

        public int Configure(int layer, bool active)
        {
            return active ? layer : -layer;
        }
    }

    public static class GameObjectExtensions
    {
        public static float Resize(this GameObject gameObject, float factor)
        {
            return factor * 2;
        }
    }

    public class Holder
    {
        public int Attach(GameObject gameObject, int slot, int count)
        {
            return slot * 10 + count;
        }
    }

    public struct Vector
    {
        // Removed member of a value type with a result: calls to it are dropped.
        [Obsolete("No longer needed -> *")]
        public int Normalize()
        {
            throw Gone.Member();
        }
    }

    static class Gone
    {
        public static Exception Member()
        {
            return new NotSupportedException("This member has gone from the API.");
        }
    }
}

namespace UnityEngine.Legacy
{
    // Type rule: moved to another namespace of the same assembly.
    [Obsolete("Moved -> UnityEngine.Rendering.Palette")]
    public class Palette
    {
    }
}

namespace UnityEngine.Rendering
{
    public class Palette
    {
        public int Colors
        {
            get { return 16; }
        }
    }
}
