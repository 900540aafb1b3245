// Stand-in for the Unity engine's Object, Component and MonoBehaviour: components live on a
// GameObject, and the engine's messages (Awake, OnDestroy) are called by name as Unity does.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
                GameObject.Scene.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                component.SendMessage("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }
}
