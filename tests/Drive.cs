using System;
using RouteCreator;
using TellaDor.SimulatorModes;
using UnityEngine;
using Xunit;

// The stand-in scene is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Drive
{
    // The example's clicks: 2 m above the ground, an L of about 60 m.
    public static readonly Vector3[] L =
        { new Vector3(0, 2, 0), new Vector3(0, 2, 20), new Vector3(0, 2, 40), new Vector3(20, 2, 40) };

    // The example's route in the editor, set up, closed and played.
    public static FreeRouteController Play(Action<FreeRouteController> setUp)
    {
        var route = new PlaceholderScene(Mode.TrainingManager).DrawRoute(L);
        setUp(route);
        route.editionStatus = false;
        route.play();
        return route;
    }

    // The frame loop, until the route stops playing; returns the frames run.
    public static int Frames(FreeRouteController route, int most = 3000)
    {
        Time.deltaTime = 0.02f;
        var frames = 0;
        for (; route.isPlaying && frames < most; frames++)
        {
            route.Update();
        }

        return frames;
    }

    public static float Angle(Quaternion a, Quaternion b) =>
        2 * MathF.Acos(Math.Min(1, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"{actual} is not within {tolerance} of {expected}");
}
