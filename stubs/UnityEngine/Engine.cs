// Stand-in for the Unity engine's components and services (animation, rendering, physics, assets,
// gizmos, logging and time), with no renderer or physics engine behind them: renderers keep their
// bounds and shader values, colliders answer raycasts (a terrain is a flat ground at its height),
// Resources finds objects by name. Only the members that the route creator, its example and its
// tests call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion = true;
        public float speed = 1;

        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.GetValueOrDefault(name);
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.GetValueOrDefault(name);
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, float> values = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.GetValueOrDefault(name);
    }

    public class Renderer : Component
    {
        private Dictionary<string, float> _shaderValues = new Dictionary<string, float>();

        public bool enabled = true;

        // The art's bounds in the renderer's own space.
        public Bounds localBounds;

        // World bounds: the local box turned with the transform, and the box around it.
        public Bounds bounds
        {
            get
            {
                var rotation = transform.rotation;
                Vector3 ex = rotation * Vector3.right, ey = rotation * Vector3.up, ez = rotation * Vector3.forward;
                var e = localBounds.extents;
                return new Bounds
                {
                    center = transform.position + rotation * localBounds.center,
                    extents = new Vector3(
                        Mathf.Abs(ex.x) * e.x + Mathf.Abs(ey.x) * e.y + Mathf.Abs(ez.x) * e.z,
                        Mathf.Abs(ex.y) * e.x + Mathf.Abs(ey.y) * e.y + Mathf.Abs(ez.y) * e.z,
                        Mathf.Abs(ex.z) * e.x + Mathf.Abs(ey.z) * e.y + Mathf.Abs(ez.z) * e.z)
                };
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock block) =>
            block.values = new Dictionary<string, float>(_shaderValues);

        public void SetPropertyBlock(MaterialPropertyBlock block) =>
            _shaderValues = new Dictionary<string, float>(block.values);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
    }

    public class Camera : Behaviour
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public float startWidth = 1, endWidth = 1;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, _positions.Length);

        // The line as the camera sees it: a strip of two vertices a position, across the line.
        public void BakeMesh(Mesh mesh, Camera camera)
        {
            var count = _positions.Length;
            var vertices = new Vector3[count * 2];
            for (var i = 0; i < count; i++)
            {
                var along = _positions[Math.Min(i + 1, count - 1)] - _positions[Math.Max(i - 1, 0)];
                var width = startWidth + (endWidth - startWidth) * i / Math.Max(count - 1, 1);
                var across = Vector3.Normalize(Vector3.Cross(camera.transform.forward, along)) * (width / 2);
                vertices[2 * i] = _positions[i] - across;
                vertices[2 * i + 1] = _positions[i] + across;
            }

            mesh.vertices = vertices;
        }
    }

    public class PhysicMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public PhysicMaterial sharedMaterial;

        internal virtual bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0;
            return false;
        }
    }

    public class TerrainCollider : Collider
    {
        internal override bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = (transform.position.y - origin.y) / direction.y;
            return direction.y != 0 && distance >= 0;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask)
        {
            hitInfo = default;
            var unit = Vector3.Normalize(direction);
            foreach (Collider collider in Resources.FindObjectsOfTypeAll(typeof(Collider)))
            {
                if (collider.enabled && collider.gameObject.activeInHierarchy &&
                    (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    collider.Hit(origin, unit, out var distance) && distance <= maxDistance &&
                    (hitInfo.collider == null || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit
                        { point = origin + unit * distance, distance = distance, collider = collider };
                }
            }

            return hitInfo.collider != null;
        }
    }

    public static class Resources
    {
        // Every object of the scene of the asked type, inactive or disabled ones too, in an array
        // of that type.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = GameObject.scene.SelectMany(go => go.components.Cast<Object>().Prepend(go))
                .Where(type.IsInstanceOfType).ToArray();
            var typed = (Object[]) Array.CreateInstance(type, found.Length);
            Array.Copy(found, typed, found.Length);
            return typed;
        }

        public static T Load<T>(string path) where T : Object =>
            FindObjectsOfTypeAll(typeof(T)).Cast<T>().FirstOrDefault(asset => asset.name == path);
    }

    public static class Gizmos
    {
        // No screen: the lines drawn are kept, with their colour.
        public static readonly List<(Color color, Vector3 from, Vector3 to)> lines =
            new List<(Color, Vector3, Vector3)>();

        public static Color color;

        public static void DrawLine(Vector3 from, Vector3 to) => lines.Add((color, from, to));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Time
    {
        // Set by the host's frame loop.
        public static float deltaTime { get; set; }
    }

    // Named by the controller's using directive only.
    public static class Random
    {
    }
}
