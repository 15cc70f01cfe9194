/*
 * Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour: objects in
 * one scene with their components, active flags that follow the parents, component look-ups over
 * the hierarchy, and the messages Unity sends (Awake when a behaviour first becomes active,
 * OnDestroy) and coroutines. Written for this project's plug-in; it is not Unity's code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> LiveObjects = new List<GameObject>();
        [NonSerialized] private readonly List<Component> components = new List<Component>();
        private bool activeSelfFlag = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.attachedObject = this;
            components.Add(transform);
            lock (LiveObjects)
            {
                LiveObjects.Add(this);
            }
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This stub sends Awake only, and only after the object turns active. It sends no OnEnable
        /// or OnDisable, unlike Unity, which sends them to the behaviours whose object turns active
        /// or inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value)
            {
                return;
            }
            activeSelfFlag = value;
            if (activeInHierarchy)
            {
                WakeUp();
            }
        }

        /// <summary>
        /// Finds an active object by its exact name.
        /// </summary>
        public static GameObject Find(string name)
        {
            // A name holding a slash is compared whole here, unlike Unity, whose Find follows such
            // a name as a path down the hierarchy.
            return Live().FirstOrDefault(candidate => candidate.name == name && candidate.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.attachedObject = this;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.SendAwake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(component => type.IsInstanceOfType(component) && !component.destroyed);
        }

        public Component[] GetComponents(Type type)
        {
            return components.Where(component => type.IsInstanceOfType(component) && !component.destroyed).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    found.AddRange(current.gameObject.GetComponents(type));
                }
            }
            return found.ToArray();
        }

        internal static List<GameObject> Live()
        {
            lock (LiveObjects)
            {
                return LiveObjects.ToList();
            }
        }

        internal List<Component> ComponentList()
        {
            return components.Where(component => !component.destroyed).ToList();
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
        }

        /// <summary>
        /// Sends Awake to the behaviours below this object that are now active and have not had it.
        /// </summary>
        internal void WakeUp()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components.ToList())
            {
                if (component is MonoBehaviour behaviour && !behaviour.destroyed)
                {
                    behaviour.SendAwake();
                }
            }
            foreach (Transform child in transform.Children())
            {
                child.gameObject.WakeUp();
            }
        }

        internal static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.activeSelfFlag = source.activeSelfFlag;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.ComponentList())
            {
                if (!(component is Transform))
                {
                    Component copied = CopyComponent(component, copy);
                    copy.components.Add(copied);
                    map[component] = copied;
                }
            }
            foreach (Transform child in source.transform.Children())
            {
                CopyHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.Children())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component component in components.ToList())
            {
                if (!(component is Transform))
                {
                    component.DestroyNow();
                }
            }
            transform.SetParent(null, true);
            transform.destroyed = true;
            lock (LiveObjects)
            {
                LiveObjects.Remove(this);
            }
            destroyed = true;
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(GetComponents(type));
            foreach (Transform child in transform.Children())
            {
                child.gameObject.CollectInChildren(type, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject attachedObject;

        public GameObject gameObject => attachedObject;
        public Transform transform => attachedObject.transform;

        public override string name
        {
            get { return attachedObject.name; }
            set { attachedObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return attachedObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return attachedObject.GetComponent(type);
        }

        public Component[] GetComponents(Type type)
        {
            return attachedObject.GetComponents(type);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return attachedObject.GetComponentInChildren<T>(includeInactive);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return attachedObject.GetComponentsInChildren(type, includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return attachedObject.GetComponentsInChildren<T>(includeInactive);
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            return attachedObject.GetComponentsInParent(type, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            if (this is MonoBehaviour behaviour && behaviour.awoken)
            {
                EngineLoop.SendMessage(behaviour, "OnDestroy");
            }
            attachedObject.RemoveComponent(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub this is a plain flag, and setting it sends nothing, unlike Unity, which
        /// sends OnEnable or OnDisable when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// The base of scripts: the loop sends Awake, Update, LateUpdate and OnDestroy to it by name.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            EngineLoop.StartCoroutine(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Awake is the only start-up message in this stub, unlike Unity, which also sends OnEnable
        /// after it and Start before the behaviour's first Update.
        /// </summary>
        internal void SendAwake()
        {
            if (awoken)
            {
                return;
            }
            awoken = true;
            EngineLoop.SendMessage(this, "Awake");
        }
    }
}
