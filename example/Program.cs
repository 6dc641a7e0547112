// The host's part: the placeholder scene, the editor's clicks and the frame loop.
using System;
using System.IO;
using System.Xml.Serialization;
using RouteCreator;
using TellaDor.SimulatorModes;
using UnityEngine;

Time.deltaTime = 0.02f;
var scene = new PlaceholderScene(Mode.TrainingManager);

// Four clicks 2 m above the ground, an L of about 60 m, then a few node values and the route closed.
var route = scene.DrawRoute(new Vector3(0, 2, 0), new Vector3(0, 2, 20), new Vector3(0, 2, 40), new Vector3(20, 2, 40));
route.setMaxSpeed(1, 8);
route.setLights(2, true);
route.editionStatus = false;
Console.WriteLine($"{route.routeData.name}: a {route.routeData.prefab} from {route.routeData.floorPoints[0]} to {route.routeData.floorPoints[^1]} on the ground");

route.play();
Run(route);

// The route saved inside a scenario file's element, then loaded and played in the simulator.
var serializer = new XmlSerializer(typeof(FreeRouteController));
var xml = new StringWriter();
serializer.Serialize(xml, route);
Console.WriteLine($"saved {xml.ToString().Length} characters of XML: {xml.ToString().Substring(0, 120)}...");
scene.mode.mode = Mode.Simulation;
var loaded = (FreeRouteController) serializer.Deserialize(new StringReader(xml.ToString()));
scene.container.Inject(loaded);
loaded.InitCreatedFromSerializedFreeRoute();
Console.WriteLine($"loaded {loaded.routeData.name} in the simulator: {loaded.routeData.nodes.nodeCount} nodes, a {loaded.routeData.prefab}");
loaded.play();
Run(loaded);

static void Run(FreeRouteController route)
{
    var character = route._character;
    for (var frame = 0; route.isPlaying; frame++)
    {
        if (frame % 50 == 0)
        {
            Console.WriteLine($"{frame / 50,3} s: at {character.transform.position}, {character.speed.magnitude:F1} m/s, lights {(character.lights ? "on" : "off")}");
        }

        route.Update();
    }

    Console.WriteLine($"stopped at {character.transform.position}; the last node is at {route.routeData.nodes[^1].nodePos}");
}
