// Sample user assembly, built against the stand-in API assembly (stubs/EngineApi): each method
// uses one obsolete type or member of that API once. It is the input of the README run and of the
// tests; once updated, each method returns what the member that replaced the obsolete one gives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Sample
{
    public static class Uses
    {
        public static string NamespaceMove()
        {
            return new UnityEngine.Legacy.Palette().GetType().FullName;
        }

        public static float AssemblyMove()
        {
            return new Collider().radius;
        }

        public static string TypeReplacement()
        {
            Icon icon = new Icon();
            return icon.Name;
        }

        public static int MethodRename(GameObject gameObject)
        {
            return gameObject.Refresh();
        }

        public static string PropertyRename(GameObject gameObject)
        {
            return gameObject.Title;
        }

        public static int FieldRename(GameObject gameObject)
        {
            return gameObject.size;
        }

        public static bool EventRename(GameObject gameObject)
        {
            gameObject.Clicked += OnClicked;
            return gameObject.HasPressedHandlers;
        }

        public static float InstanceToExtension(GameObject gameObject)
        {
            return gameObject.Scale(1.5f);
        }

        public static int Retarget(GameObject gameObject)
        {
            return gameObject.AttachTo(new Holder(), 2, 3);
        }

        public static Rigidbody PropertyGetToGenericMethod(GameObject gameObject)
        {
            return gameObject.rigidbody;
        }

        public static Component StringToGenericMethod(GameObject gameObject)
        {
            return gameObject.AddComponent("Rigidbody");
        }

        public static int Removal(GameObject gameObject)
        {
            gameObject.Flush();
            return 1;
        }

        public static int RemovalWithResult()
        {
            return new Vector().Normalize();
        }

        // Not a call: left as it is.
        public static bool RemovalAsDelegate(GameObject gameObject)
        {
            Action flush = gameObject.Flush;
            return flush != null;
        }

        public static long TypeChange(GameObject gameObject)
        {
            return gameObject.GetCount();
        }

        public static int SignatureChange(GameObject gameObject)
        {
            return gameObject.Configure(4, "unused", true);
        }

        public static string GenericClass()
        {
            var bag = new Bag<Icon>();
            bag.items.Add(new Icon());
            return bag.First().Name;
        }

        public static int GenericMethodArgument()
        {
            var icons = new List<Icon> { new Icon(), new Icon() };
            return icons.Count(icon => icon.Name == "sprite");
        }

        public static int NestedGenericArgument()
        {
            var lists = new List<List<Icon>> { new List<Icon> { new Icon() } };
            return lists[0].Count;
        }

        public static int ArrayGenericArgument()
        {
            var arrays = new List<Icon[]> { new[] { new Icon() } };
            return arrays[0].Length;
        }

        [NamesType(Type = typeof(Collider), Note = "moved")]
        public static string AttributeArgument()
        {
            var attribute = typeof(Uses).GetMethod("AttributeArgument").GetCustomAttribute<NamesTypeAttribute>();
            return attribute.Type.FullName + " " + attribute.Note;
        }

        private static void OnClicked(object sender, EventArgs args)
        {
        }
    }

    // A type of the user's own that derives from the replaced type.
    public class CustomIcon : Icon
    {
    }

    // An attribute of the user's own that names a type.
    public class NamesTypeAttribute : Attribute
    {
        public Type Type { get; set; }

        public string Note;
    }

    // A generic class of the user's own: its parameter is used in a field, a local and a generic argument.
    public class Bag<T> where T : class
    {
        public List<T> items = new List<T>();

        public T First()
        {
            foreach (var item in items)
                return item;
            return null;
        }
    }
}
