/*
 * Checks that a free route saved to XML in the editor loads into simulation mode with its data,
 * character and playback intact. Each test draws a route on its own PlaceholderScene, and
 * SaveAndLoad serializes it, switches the scene to Simulation, binds a null editor manager, then
 * deserializes, injects and initializes the copy. The original stays beside the copy, so the tests
 * compare them directly.
 */
using System.IO;
using System.Xml.Serialization;
using MojoSharp.SmartObjects;
using RouteCreator;
using TellaDor.SimulatorModes;
using TrainingManager;
using UnityEngine;
using Xunit;

public class SaveTests
{
    private readonly PlaceholderScene scene = new PlaceholderScene(Mode.TrainingManager);
    private readonly XmlSerializer serializer = new XmlSerializer(typeof(FreeRouteController));

    // Saved in the editor, then loaded into the simulator, which has no editor's manager.
    private FreeRouteController SaveAndLoad(FreeRouteController route)
    {
        var xml = new StringWriter();
        serializer.Serialize(xml, route);
        scene.mode.mode = Mode.Simulation;
        scene.container.BindInstance<TrainingManagerEditorFreeRouteManager>(null);
        var loaded = (FreeRouteController) serializer.Deserialize(new StringReader(xml.ToString()));
        // Injection comes before InitCreatedFromSerializedFreeRoute, so the scene's bindings are
        // in place when it runs.
        scene.container.Inject(loaded);
        loaded.InitCreatedFromSerializedFreeRoute();
        return loaded;
    }

    [Fact]
    public void ALoadedRouteKeepsItsSettingsAndPlaysInTheSimulatorToWhereTheEditorsRunEnded()
    {
        var route = scene.DrawRoute(Drive.L);
        route.setRouteName("Main street");
        route.setMaxSpeed(1, 8);
        route.setLights(2, true);
        route.setEntity("Bicycle");
        route.routeData.initialSpeed = 7;
        route.editionStatus = false;
        route.play();
        var frames = Drive.Frames(route);
        // Set after the frames are recorded, so the saved value is checked; it is cleared again
        // before replay so both runs end alike.
        route.routeData.loop = true;

        var loaded = SaveAndLoad(route);
        TMFreeRouteData saved = route.routeData, data = loaded.routeData;
        // The 7f shows initialSpeed is compared as a float.
        Assert.Equal((saved.id, "Main street", "Bicycle", true, 7f), (data.id, data.name, data.prefab, data.loop, data.initialSpeed));
        Assert.Equal(saved.characterPosition, data.characterPosition);
        Assert.Equal(saved.floorPoints, data.floorPoints);
        Assert.Equivalent(saved.nodeSettings, data.nodeSettings, strict: true);
        // Unity adds "(Clone)" to objects instantiated from the "Bicycle" prefab.
        Assert.Equal("Bicycle(Clone)", loaded._character.gameObject.name);

        data.loop = false;
        loaded.play();
        Assert.Equal(frames, Drive.Frames(loaded));
        Drive.Near(route._character.transform.position, loaded._character.transform.position);
    }

    [Fact]
    public void InTheSimulatorALoadedRouteKeepsItsFloorTakesTheRuntimeManagersMaskAndIsASmartObject()
    {
        var route = scene.DrawRoute(Drive.L);
        route.editionStatus = false;
        var simulatorGround = new GameObject("SimulatorGround") { layer = 9 };
        simulatorGround.AddComponent<TerrainCollider>();
        simulatorGround.transform.position = new Vector3(0, -3, 0);
        // 1 << 9 is 512, which selects only the ground's layer 9.
        scene.runtimeManager.groundLayerMask = 1 << 9;

        var loaded = SaveAndLoad(route);
        Assert.Equal(route.routeData.floorPoints, loaded.routeData.floorPoints);
        loaded._isRouteSetFromSerialized = false;
        loaded.setEntity("Ball");
        // A y of -3, to three decimals, shows the character was placed using the runtime manager's
        // mask.
        Assert.Equal(-3, loaded._character.transform.position.y, 3);
        Assert.NotNull(loaded._character.gameObject.GetComponent<SmartFreeRoute>());
        // The editor route's character lacks the component.
        Assert.Null(route._character.gameObject.GetComponent<SmartFreeRoute>());
    }
}
