/*
 * Stand-in for the Unity engine's Object, the base of every engine object: a name, an instance ID,
 * Unity's null for destroyed objects, Instantiate (a GameObject hierarchy is copied with its
 * components, a ScriptableObject field by field), Destroy at the end of the frame or after a delay,
 * DestroyImmediate, DontDestroyOnLoad and FindObjectsOfType. Written for this project's plug-in;
 * it is not Unity's code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private int instanceId = Interlocked.Increment(ref lastInstanceId);
        private string objectName = string.Empty;
        [NonSerialized] internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? string.Empty; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Unity's comparison for another engine object or null; false for anything else.
        /// </summary>
        public override bool Equals(object other)
        {
            return (other == null || other is Object) && (Object)other == this;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = ReferenceEquals(left, null) || left.destroyed;
            bool rightNull = ReferenceEquals(right, null) || right.destroyed;
            if (leftNull || rightNull)
            {
                return leftNull && rightNull;
            }
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object target)
        {
            return !ReferenceEquals(target, null) && !target.destroyed;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)CloneObject(original, parent, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)CloneObject(original, null, false);
            Transform transform = copy is GameObject ? ((GameObject)(Object)copy).transform : ((Component)(Object)copy).transform;
            transform.position = position;
            transform.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object target)
        {
            Destroy(target, 0f);
        }

        /// <summary>
        /// Takes effect at the end of the frame in which the delay has run out.
        /// </summary>
        public static void Destroy(Object target, float delaySeconds)
        {
            if (target == null)
            {
                return;
            }
            EngineLoop.ScheduleDestroy(target, Time.time + Math.Max(0f, delaySeconds));
        }

        public static void DestroyImmediate(Object target)
        {
            if (target == null)
            {
                return;
            }
            target.DestroyNow();
        }

        /// <summary>
        /// There is one scene and it is never unloaded, so every object already survives.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject gameObject in GameObject.Live())
            {
                if (!includeInactive && !gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(gameObject))
                {
                    found.Add(gameObject);
                }
                foreach (Component component in gameObject.ComponentList())
                {
                    if (type.IsInstanceOfType(component))
                    {
                        found.Add(component);
                    }
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T), includeInactive), found => (T)found);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.instanceId = Interlocked.Increment(ref lastInstanceId);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new ReferenceComparer());
            GameObject root = GameObject.CopyHierarchy(sourceObject, map);
            foreach (Object copied in new List<Object>(map.Values))
            {
                if (copied is Component && !(copied is Transform))
                {
                    RemapFields(copied, map);
                }
            }
            root.name = sourceObject.name + "(Clone)";
            root.transform.SetParent(parent, worldPositionStays);
            if (root.activeInHierarchy)
            {
                root.WakeUp();
            }
            return original is GameObject ? root : map[original];
        }

        /// <summary>
        /// Points references into the copied hierarchy at their copies and gives every list and
        /// array a copy of its own.
        /// </summary>
        private static void RemapFields(Object copy, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in SerializedFields(copy.GetType(), typeof(Component)))
            {
                object value = field.GetValue(copy);
                if (value is Array array)
                {
                    Array copiedArray = (Array)array.Clone();
                    for (int i = 0; i < copiedArray.Length; i++)
                    {
                        copiedArray.SetValue(Remap(copiedArray.GetValue(i), map), i);
                    }
                    field.SetValue(copy, copiedArray);
                }
                else if (value is IList list && value.GetType().IsGenericType)
                {
                    IList copiedList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object element in list)
                    {
                        copiedList.Add(Remap(element, map));
                    }
                    field.SetValue(copy, copiedList);
                }
                else
                {
                    field.SetValue(copy, Remap(value, map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            return value is Object reference && map.TryGetValue(reference, out Object mapped) ? mapped : value;
        }

        /// <summary>
        /// Copies every serialized field of a component onto a new instance of the same type.
        /// </summary>
        internal static Component CopyComponent(Component source, GameObject target)
        {
            Component copy = (Component)Activator.CreateInstance(source.GetType(), true);
            foreach (FieldInfo field in SerializedFields(source.GetType(), typeof(Object)))
            {
                field.SetValue(copy, field.GetValue(source));
            }
            copy.attachedObject = target;
            return copy;
        }

        /// <summary>
        /// The fields Instantiate copies, declared on the type and its bases below stopAt.
        /// </summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type, Type stopAt)
        {
            for (; type != stopAt && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                    {
                        yield return field;
                    }
                }
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object left, Object right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(Object target)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(target);
            }
        }
    }

    /// <summary>
    /// A data asset; CreateInstance makes an empty one of the given type.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }
    }
}
