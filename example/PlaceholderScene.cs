// The host's part, standing in for the Unity scene and Zenject's scene context: a blank placeholder
// scene (the ground, prefabs named as the character list names them, the editor's and the
// simulator's managers, the mode), the container run through the installer, and the editor's
// clicks. There is no art: renderers have bounds only.
using System.Linq;
using RouteCreator;
using SimuZen.Graphics;
using TellaDor.SimulatorModes;
using TrainingManager;
using UnityEngine;
using Zenject;

/// <summary>
/// The constructor builds the whole scene, so each new instance starts a fresh one; the readonly
/// fields hand its container, mode and managers to the caller.
/// </summary>
public class PlaceholderScene
{
    /// <summary>
    /// Both managers' masks are 1 &lt;&lt; 8 = 256, so a raycast with either mask only considers
    /// colliders on this layer.
    /// </summary>
    public const int GroundLayer = 8;

    public readonly DiContainer container = new DiContainer();
    public readonly SimulatorMode mode = new SimulatorMode();
    public readonly TrainingManagerEditorFreeRouteManager editorManager;
    public readonly FreeRouteRuntimeManager runtimeManager;
    public readonly FreeRoutesInstaller installer;

    public PlaceholderScene(Mode startMode)
    {
        // Removes each root object left by an earlier scene, so lookups by name such as Sedan find
        // this scene's objects and old colliders no longer answer raycasts.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
        {
            if (go.transform.parent == null)
            {
                Object.DestroyImmediate(go);
            }
        }

        mode.mode = startMode;
        // The Ground's TerrainCollider at the origin, on the ground layer, is what ground raycasts
        // can hit; the engine here treats it as a flat plane at its height, y 0.
        new GameObject("Ground") { layer = GroundLayer }.AddComponent<TerrainCollider>();

        // Root objects are named as the character list names its prefabs, so a lookup by name
        // finds them.
        var car = new GameObject("Sedan");
        var graphics = car.AddComponent<JALTALORTrafficVehicleGraphicsDescriptor>();
        // Bounds centred 0.75 up with a height of 1.5 put the chassis box between y 0 and y 1.5,
        // 1.8 wide and 4.4 long along z.
        graphics.ChasisRenderer = Art(Part(car, "Chassis", Vector3.zero), new Vector3(0, 0.75f, 0), new Vector3(1.8f, 1.5f, 4.4f));
        // The dip light pivot sits on the front face of that box, z 2.2 being half of 4.4.
        graphics.DipLightPivot = Part(car, "DipLightPivot", new Vector3(0, 0.7f, 2.2f)).transform;
        Part(graphics.DipLightPivot.gameObject, "DipLights", Vector3.zero);
        var wheels = car.AddComponent<WheelsPivotDescriptor>();
        // The wheel pivots are 1.6 apart across and 2.8 apart lengthwise, 0.3 up so a 0.6 high
        // wheel reaches down to y 0, and are registered in the order FL, FR, RL, RR.
        foreach (var (wheel, x, z) in new[] { ("FL", -0.8f, 1.4f), ("FR", 0.8f, 1.4f), ("RL", -0.8f, -1.4f), ("RR", 0.8f, -1.4f) })
        {
            var pivot = Part(car, wheel, new Vector3(x, 0.3f, z));
            Art(Part(pivot, "Wheel", Vector3.zero), Vector3.zero, new Vector3(0.25f, 0.6f, 0.6f));
            wheels.TransformPivots.Add(new VehicleTextureDescriptor.MyList { TransformPivot = pivot.transform });
        }

        // The Bicycle root has no components; its Rider child carries the Animator and bounds from
        // y 0 to 1.8.
        var rider = Part(new GameObject("Bicycle"), "Rider", Vector3.zero);
        rider.AddComponent<Animator>();
        Art(rider, new Vector3(0, 0.9f, 0), new Vector3(0.5f, 1.8f, 1.7f));

        new GameObject("Pedestrian").AddComponent<Animator>().enabled = false;

        var wheelChair = new GameObject("WheelChair");
        wheelChair.AddComponent<Animator>().enabled = false;
        // This same WheelChair object goes into the installer's settings below.
        Physical(Part(wheelChair, "Seat", new Vector3(0, 0.5f, 0)));

        // The local y of 0.106 is half the 0.212 size, so the bottom of the body's bounds sits at
        // y 0.
        var body = Part(new GameObject("Ball"), "Body", new Vector3(0, 0.106f, 0));
        Art(body, Vector3.zero, new Vector3(0.212f, 0.212f, 0.212f));
        Physical(body);

        editorManager = new GameObject("FreeRouteEditor").AddComponent<TrainingManagerEditorFreeRouteManager>();
        editorManager.groundLayerMask = 1 << GroundLayer;
        // Turning 90 degrees about x takes the camera's forward (0, 0, 1) to (0, -1, 0), so from
        // 100 up it looks straight down.
        editorManager._cam = Part(editorManager.gameObject, "Camera", new Vector3(0, 100, 0)).AddComponent<Camera>();
        editorManager._cam.transform.rotation = Quaternion.Euler(90, 0, 0);
        runtimeManager = new GameObject("FreeRouteRuntime").AddComponent<FreeRouteRuntimeManager>();
        runtimeManager.groundLayerMask = 1 << GroundLayer;

        installer = new GameObject("SceneContext").AddComponent<FreeRoutesInstaller>();
        installer.settings.pedestrianAnimatorController = new RuntimeAnimatorController { name = "Pedestrian" };
        installer.settings.wheelChair = wheelChair;
        installer.settings.routeDefaultSettings.initialSpeed = 10;
        // The managers and the mode are bound first; Inject gives the installer this container,
        // and InstallBindings then adds the settings, factories and creation service to it for
        // routes injected later.
        container.BindInstance(editorManager);
        container.BindInstance(runtimeManager);
        container.BindInstance<ISimulatorModes>(mode);
        container.Inject(installer);
        installer.InstallBindings();
    }

    // The editor's clicks: the first starts a route with its default character, each other one adds a node.
    public FreeRouteController DrawRoute(params Vector3[] clicks)
    {
        // The route is injected before its init call so its injected members are set when the init
        // runs. clicks needs at least one point, since clicks[0] throws on an empty array; four
        // clicks give one init and three createFreeRouteNode calls.
        var route = new FreeRouteController();
        container.Inject(route);
        route.InitCreatedFromFactoryFreeRoute(clicks[0]);
        foreach (var click in clicks.Skip(1))
        {
            route.createFreeRouteNode(click);
        }

        return route;
    }

    /// <summary>
    /// Makes a named child of parent at a position relative to it.
    /// </summary>
    private static GameObject Part(GameObject parent, string name, Vector3 localPosition)
    {
        var part = new GameObject(name);
        part.transform.parent = parent.transform;
        part.transform.localPosition = localPosition;
        return part;
    }

    /// <summary>
    /// Gives an object a MeshRenderer with bounds only, center and size in the object's own space,
    /// and returns it so the caller can store it, as the chassis does.
    /// </summary>
    private static MeshRenderer Art(GameObject go, Vector3 center, Vector3 size)
    {
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.localBounds = new Bounds(center, size);
        return renderer;
    }

    /// <summary>
    /// CreatorTemplates.Instantiate later copies this physic material, named after the object, onto
    /// the spawned copy's collider.
    /// </summary>
    private static void Physical(GameObject go)
    {
        go.AddComponent<MeshCollider>();
        go.AddComponent<MaterialDescriptor>().physicMaterial = new PhysicMaterial { name = go.name };
    }
}
