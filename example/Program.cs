// The host's part: the placeholder scene, the editor's clicks and the frame loop.
using System;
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
