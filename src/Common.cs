using TellaDor.SimulatorModes;
using UnityEngine;

namespace RouteCreator
{
    public enum AssetType
    {
        vehicle,
        pedrestrian,
        ball
    }

    public interface IAttributesExposable
    {
    }

    public static class ObjectUtil
    {
        public static bool IsNull(this object obj) => obj == null;

        public static bool IsNotNull(this object obj) => obj != null;
    }

    public static class VehicleFactory
    {
        public static class TrafficVehicleInfo
        {
            // The vehicle ids that the character list uses as option keys.
            public enum Id
            {
                Sedan,
                Bicycle
            }
        }
    }

    public static class CreatorTemplates
    {
        /// <summary>
        /// Sets a spawned object up for the mode: an object with a MaterialDescriptor gets the
        /// descriptor's physic material on its collider.
        /// </summary>
        public static void Instantiate(GameObject spawned, Mode mode)
        {
            var descriptor = spawned.GetComponent<SimuZen.Graphics.MaterialDescriptor>();
            if (descriptor.IsNotNull())
            {
                spawned.GetComponent<Collider>().sharedMaterial = descriptor.physicMaterial;
            }
        }
    }
}

namespace MojoSharp.SmartObjects
{
    /// <summary>
    /// Marks a route's character as a smart object of the simulator.
    /// </summary>
    public class SmartFreeRoute : MonoBehaviour
    {
    }
}

namespace SimuZen.Graphics
{
    public class JALTALORTrafficVehicleGraphicsDescriptor : MonoBehaviour
    {
        public Transform DipLightPivot;
        public Renderer ChasisRenderer;
    }

    public class VehicleTextureDescriptor : MonoBehaviour
    {
        [System.Serializable]
        public class MyList
        {
            public Transform TransformPivot;
        }
    }

    public class WheelsPivotDescriptor : MonoBehaviour
    {
        public System.Collections.Generic.List<VehicleTextureDescriptor.MyList> TransformPivots =
            new System.Collections.Generic.List<VehicleTextureDescriptor.MyList>();
    }

    public class MaterialDescriptor : MonoBehaviour
    {
        public PhysicMaterial physicMaterial;
    }
}
