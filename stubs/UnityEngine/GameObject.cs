// Stand-in for the Unity engine's GameObject: a named object in the scene that holds components.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
        }

        public string name { get; }

        public static GameObject Find(string name)
        {
            return Scene.FirstOrDefault(gameObject => gameObject.name == name);
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // As in the engine, the new component's Awake runs before AddComponent returns.
            component.SendMessage("Awake");
            return component;
        }
    }
}
