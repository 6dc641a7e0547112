// Stand-in for the Unity engine's scene: Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform. Every GameObject lives in one static scene; Instantiate copies an object with its
// children and components and points the copy's references at the copied parts. Only the members
// that the route creator, its example and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Every field of each copied object and component is copied, private and unserialized ones
        /// too, whereas Unity copies only serialized fields; no Awake or OnEnable runs on the
        /// copies here, unlike in Unity.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var source = original as GameObject ?? ((Component) (object) original).gameObject;
            var copies = new Dictionary<object, object>();
            foreach (var go in source.GetComponentsInChildren<Transform>().Select(t => t.gameObject))
            {
                copies[go] = go.MemberwiseClone();
                go.components.ForEach(c => copies[c] = c.MemberwiseClone());
            }

            foreach (var copy in copies.Values)
            {
                CopyFields(copy, copies);
            }

            var root = (GameObject) copies[source];
            root.transform.parent = null;
            root.transform.localPosition = source.transform.position;
            root.transform.localRotation = source.transform.rotation;
            root.name = source.name + "(Clone)";
            GameObject.scene.AddRange(copies.Values.OfType<GameObject>());
            return (T) copies[original];
        }

        private static void CopyFields(object target, Dictionary<object, object> copies)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(target), copies));
                }
            }
        }

        // References to the copied parts are pointed at their copies; lists, dictionaries and
        // serializable classes are copied, so that the copy and the original share no state.
        private static object CopyValue(object value, Dictionary<object, object> copies)
        {
            switch (value)
            {
                case null:
                case string _:
                    return value;
                case Object o:
                    return copies.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var newArray = (Array) array.Clone();
                    for (var i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), copies), i);
                    }

                    return newArray;
                case IList list:
                    var newList = (IList) Activator.CreateInstance(list.GetType());
                    foreach (var item in list)
                    {
                        newList.Add(CopyValue(item, copies));
                    }

                    return newList;
                case IDictionary dictionary:
                    var newDictionary = (IDictionary) Activator.CreateInstance(dictionary.GetType());
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        newDictionary[entry.Key] = CopyValue(entry.Value, copies);
                    }

                    return newDictionary;
                default:
                    if (!value.GetType().IsClass || !value.GetType().IsDefined(typeof(SerializableAttribute), false))
                    {
                        return value;
                    }

                    var serializableCopy = typeof(object).GetMethod("MemberwiseClone",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                    CopyFields(serializableCopy, copies);
                    return serializableCopy;
            }
        }

        /// <summary>
        /// A destroyed object here still compares unequal to null and keeps its fields, unlike
        /// Unity, where a destroyed object then equals null.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                return;
            }

            var go = (GameObject) obj;
            go.transform.parent?.children.Remove(go.transform);
            foreach (var part in go.GetComponentsInChildren<Transform>())
            {
                GameObject.scene.Remove(part.gameObject);
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool _active = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            scene.Add(this);
        }

        public Transform transform => (Transform) components[0];
        public bool activeSelf => _active;

        public bool activeInHierarchy =>
            _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: unlike Unity, no OnEnable or OnDisable runs on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake runs on the new component in this stub, unlike Unity, which calls it for a
            // MonoBehaviour added to an active object.
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects are searched here, unlike Unity, whose GetComponentInChildren and
        /// GetComponentsInChildren without arguments skip them.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // Depth first, the object itself first, inactive objects included.
        public T[] GetComponentsInChildren<T>()
        {
            var found = components.OfType<T>().ToList();
            foreach (var child in transform.children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }

            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        // Setting the parent keeps the world position and rotation, as in the engine.
        public Transform parent
        {
            get => _parent;
            set
            {
                var worldPosition = position;
                var worldRotation = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null
                ? value
                : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Transform GetChild(int index) => children[index];

        // A target at the object's own place leaves its rotation as it is.
        public void LookAt(Vector3 worldPosition)
        {
            if (Vector3.Normalize(worldPosition - position).magnitude > 0)
            {
                rotation = Quaternion.LookRotation(worldPosition - position);
            }
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }
    }
}
