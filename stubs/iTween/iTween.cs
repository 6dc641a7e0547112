// Stand-in for the iTween plug-in's path helpers that the route creator calls: a Catmull-Rom curve
// through the path's points, each segment an equal share of the percent (clamped to 0..1), measured
// over a fixed number of samples a segment.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class iTween
{
    private const int SamplesPerSegment = 20;

    private static Vector3[] Positions(Transform[] path) => path.Select(node => node.position).ToArray();

    public static Vector3 PointOnPath(Transform[] path, float percent) => PointOnPath(Positions(path), percent);

    public static Vector3 PointOnPath(Vector3[] path, float percent)
    {
        var segments = path.Length - 1;
        var scaled = Math.Clamp(percent, 0, 1) * segments;
        var i = Math.Min((int) scaled, segments - 1);
        var u = scaled - i;
        Vector3 p1 = path[i], p2 = path[i + 1];
        // The curve's ends are extended straight beyond the first and last points.
        var p0 = i > 0 ? path[i - 1] : 2 * p1 - p2;
        var p3 = i + 2 < path.Length ? path[i + 2] : 2 * p2 - p1;
        return 0.5f * (2 * p1 + (p2 - p0) * u + (2 * p0 - 5 * p1 + 4 * p2 - p3) * (u * u) +
                       (3 * p1 - p0 - 3 * p2 + p3) * (u * u * u));
    }

    // The curve's samples, from its start to its end.
    public static Vector3[] getPathPoints(Vector3[] path)
    {
        var count = (path.Length - 1) * SamplesPerSegment;
        return Enumerable.Range(0, count + 1).Select(k => PointOnPath(path, (float) k / count)).ToArray();
    }

    // The length along the samples up to each of them.
    private static float[] Lengths(Vector3[] samples)
    {
        var lengths = new float[samples.Length];
        for (var k = 1; k < samples.Length; k++)
        {
            lengths[k] = lengths[k - 1] + (samples[k] - samples[k - 1]).magnitude;
        }

        return lengths;
    }

    private static int Nearest(Vector3[] points, Vector3 point)
    {
        var nearest = 0;
        for (var k = 1; k < points.Length; k++)
        {
            if ((points[k] - point).magnitude < (points[nearest] - point).magnitude)
            {
                nearest = k;
            }
        }

        return nearest;
    }

    public static float PathLength(Transform[] path) => PathLength(Positions(path));

    public static float PathLength(Vector3[] path) => Lengths(getPathPoints(path)).Last();

    public static float getPartialPathLength(Vector3[] path, float percent)
    {
        percent = Math.Clamp(percent, 0, 1);
        var samples = getPathPoints(path);
        var before = (int) (percent * (samples.Length - 1));
        return Lengths(samples)[before] + (PointOnPath(path, percent) - samples[before]).magnitude;
    }

    public static float getPartialPathLength(Vector3[] path, Vector3 point)
    {
        var samples = getPathPoints(path);
        return Lengths(samples)[Nearest(samples, point)];
    }

    public static float getPathPointPercent(Transform[] path, Vector3 point) =>
        getPathPointPercent(Positions(path), point);

    public static float getPathPointPercent(Vector3[] path, Vector3 point)
    {
        var samples = getPathPoints(path);
        return (float) Nearest(samples, point) / (samples.Length - 1);
    }

    public static float PathStraightRouteLength(Transform[] path)
    {
        var points = Positions(path);
        return Enumerable.Range(1, points.Length - 1).Sum(i => (points[i] - points[i - 1]).magnitude);
    }

    // The curve's length between each control point and the next.
    public static float[] PathPartialLengths(Transform[] path) =>
        Partials(getPathPoints(Positions(path)), Enumerable.Range(0, path.Length).Select(i => i * SamplesPerSegment));

    // The floor path's length between the floor points nearest each control point and the next.
    public static float[] PathPartialLengths(Transform[] path, Vector3[] floorPath) =>
        Partials(getPathPoints(floorPath), path.Select(node => Nearest(floorPath, node.position) * SamplesPerSegment));

    public static float[] PathPartialPercents(Transform[] path) => Percents(PathPartialLengths(path));

    public static float[] PathPartialPercents(Transform[] path, Vector3[] floorPath) =>
        Percents(PathPartialLengths(path, floorPath));

    private static float[] Partials(Vector3[] samples, IEnumerable<int> boundaries)
    {
        var lengths = Lengths(samples);
        var at = boundaries.ToArray();
        return Enumerable.Range(1, at.Length - 1).Select(i => lengths[at[i]] - lengths[at[i - 1]]).ToArray();
    }

    // Each share of the whole; the last one is what the others leave, so that their running sum
    // ends at exactly 1.
    private static float[] Percents(float[] partials)
    {
        float total = 0, sum = 0;
        Array.ForEach(partials, partial => total += partial);
        var percents = partials.Select(partial => partial / total).ToArray();
        for (var i = 0; i < percents.Length - 1; i++)
        {
            sum += percents[i];
        }

        percents[percents.Length - 1] = 1 - sum;
        return percents;
    }

    public static bool nearlyEqualFloats(float a, float b, float epsilon) => Math.Abs(a - b) < epsilon;

    public static void DrawPath(Vector3[] path, Color color)
    {
        Gizmos.color = color;
        var samples = getPathPoints(path);
        for (var k = 1; k < samples.Length; k++)
        {
            Gizmos.DrawLine(samples[k - 1], samples[k]);
        }
    }
}
