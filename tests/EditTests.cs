/*
 * Checks the route's editing side on the placeholder scene in TrainingManager mode: switching the
 * character, the per-node setters and the dirty flag, inserting and deleting nodes, and what
 * closing the editor shows. Each test draws the example's L of four clicks and, where it needs the
 * closed route, sets editionStatus to false. The field gives every test a fresh scene object,
 * because xUnit builds a new instance of the class for each test.
 */
using System;
using System.IO;
using System.Linq;
using RouteCreator;
using SimuZen.Graphics;
using TellaDor.SimulatorModes;
using UnityEngine;
using Xunit;

public class EditTests
{
    private readonly PlaceholderScene scene = new PlaceholderScene(Mode.TrainingManager);

    /// <summary>
    /// Runs the action with the error stream sent to a string and returns what was written; the
    /// finally puts the real stream back even when the action throws, so later output does not land
    /// in this log.
    /// </summary>
    private static string Logged(Action action)
    {
        var log = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(standardError);
        }

        return log.ToString();
    }

    [Fact]
    public void SetEntitySpawnsEachCharacterAtTheStartSetUpForItsType()
    {
        var route = scene.DrawRoute(Drive.L);
        route.editionStatus = false;
        // The sedan's wheel pivots from the third on get mesh extents of 0.35 in height before any
        // character is spawned.
        var sedan = Resources.Load<GameObject>("Sedan").GetComponent<WheelsPivotDescriptor>();
        sedan.TransformPivots.Skip(2).ToList()
            .ForEach(wheel => wheel.TransformPivot.GetComponentInChildren<MeshRenderer>().localBounds.extents.y = 0.35f);

        foreach (var name in scene.installer.settings.characterOptions.Keys)
        {
            var old = route._character.gameObject;
            route.setEntity(name);
            var character = route._character;
            Assert.Equal(name + "(Clone)", character.gameObject.name);
            // The replaced character's object must be gone from every GameObject that Resources
            // can find.
            Assert.DoesNotContain(old, Resources.FindObjectsOfTypeAll(typeof(GameObject)));
            Assert.Equal(0, character.transform.position.y, 3);
            // Spawned on the ground, 2 to 5 m before the first click at z 0.
            Assert.InRange(character.transform.position.z, -5, -2);
            var materialObject = character.gameObject.GetComponentInChildren<MaterialDescriptor>();
            switch (name)
            {
                case "Sedan":
                    Assert.False(character.lights);
                    Drive.Near(new Vector3(0.9f, 0.75f, 2.2f), character.meshExtents);
                    var wheel = character.transform.GetChild(2).GetChild(0);
                    var spin = wheel.localRotation;
                    route.play();
                    Drive.Frames(route, 1);
                    // One frame of 0.02 s at 10 m/s over a radius of 0.325 turns the wheel 0.2 /
                    // 0.325 ≈ 0.615 rad, about 35.3°, within 1°.
                    Assert.Equal(0.02f * 10 / 0.325f * Mathf.Rad2Deg, Drive.Angle(spin, wheel.localRotation), 1);
                    route.stop();
                    break;
                case "Bicycle":
                    Assert.True(character.isBicycle && !character.isVehicle);
                    Assert.True(character.animator.GetBool("StopWalking"));
                    break;
                case "Pedestrian":
                case "WheelChair":
                    Assert.True(character.animator.enabled);
                    Assert.False(character.animator.applyRootMotion);
                    Assert.Same(scene.installer.settings.pedestrianAnimatorController,
                        character.animator.runtimeAnimatorController);
                    break;
            }

            // Where the character has a MaterialDescriptor, the collider beside it must hold that
            // descriptor's physic material as the very same instance.
            if (materialObject != null)
            {
                Assert.Same(materialObject.physicMaterial, materialObject.GetComponent<Collider>().sharedMaterial);
            }
        }

        var ball = route._character;
        // Truck fails to spawn: the error goes to the error stream, and the character from the
        // loop's last pass, a Ball, stays in place.
        var log = Logged(() => route.setEntity("Truck"));
        Assert.Contains("Unable to instantantiate free route's character", log);
        Assert.Same(ball, route._character);
        Assert.Equal("Ball(Clone)", ball.gameObject.name);
    }

    [Fact]
    public void NodeSettersAndTheRouteNameChangeTheRouteAndMarkItDirty()
    {
        var route = scene.DrawRoute(Drive.L);
        var node = route.routeData.nodes[1];
        // Each edit is paired with a check that its change reached node 1 or the route data.
        var edits = new (Action edit, Func<bool> done)[]
        {
            (() => route.setLights(1, true), () => node.lights),
            (() => route.setBackwards(1, true), () => node.backwards),
            (() => route.setForceSpeedBool(1, true), () => node.forceVehicleSpeed),
            (() => route.setForcedSpeed(1, 4), () => node.forcedSpeed == 4),
            (() => route.setMaxSpeed(1, 9), () => node.maxSpeed == 9),
            (() => route.setAcceleration(1, 2), () => node.accelerationInms2 == 2),
            (() => route.setBrakeIntensity(1, 3), () => node.brakeIntensity == 3),
            (() => route.setPassive(1, true), () => node.isPasiveNode),
            (() => route.setRouteName("Main street"), () => route.routeData.name == "Main street")
        };

        foreach (var (edit, done) in edits)
        {
            // The flag is cleared before every edit, so each setter has to set it by itself rather
            // than pass on an earlier one's.
            route.routeData.nodes.isDirty = false;
            edit();
            Assert.True(route.routeData.nodes.isDirty);
            Assert.True(done());
        }
    }

    [Fact]
    public void InsertingBetweenNodesCopiesThePreviousOneAndDeletingTheFirstMakesTheNextFirst()
    {
        var route = scene.DrawRoute(Drive.L);
        // Node 1 gets a max speed, lights and the passive flag, which the node inserted after it
        // must copy.
        route.setMaxSpeed(1, 8);
        route.setLights(1, true);
        route.setPassive(1, true);
        route.editionStatus = false;
        route.editionStatus = true;

        // (0, 0, 30) lies between the clicks at z 20 and z 40, so the new node goes in at index 2
        // and the ids are renumbered 0 to 4.
        route.insertNodeInPoint(new Vector3(0, 0, 30));
        route.editionStatus = false;
        var nodes = route.routeData.nodes;
        var inserted = nodes[2];
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, nodes.Select(node => node.id));
        Assert.Equal($"InsertedNode_2_fromRoute_{route.routeData.id}", inserted.name);
        Assert.Equal($"tmFreeRouteNode_3_fromRoute_{route.routeData.id}", nodes[3].name);
        // The copy keeps lights and the passive flag but is left out of the line render path, and
        // its position is on the ground at y 0.
        Assert.True(inserted.isPasiveNode && !inserted.isPartOfLineRenderPath && inserted.lights);
        Assert.Equal(8, inserted.maxSpeed);
        Assert.Equal(0, inserted.nodePos.y, 3);

        route.play();
        // Frames run one at a time until the character reaches the inserted node, where it must be
        // within 0.3 of it.
        while (route._currentNode < 2)
        {
            Drive.Frames(route, 1);
        }

        Drive.Near(inserted.nodePos, route._character.transform.position, 0.3f);

        // Deleting the first node renumbers the rest from 0; the new first node, passive as old
        // node 1, loses that flag and takes the regular name for id 0.
        route.deleteNode(nodes[0]);
        Assert.Equal(new[] { 0, 1, 2, 3 }, nodes.Select(node => node.id));
        Assert.False(nodes[0].isPasiveNode);
        Assert.Equal($"tmFreeRouteNode_0_fromRoute_{route.routeData.id}", nodes[0].name);

        route.editionStatus = false;
        route.editionStatus = true;
        // A click at the floor path's start inserts after the first node, at index 1.
        route.insertNodeInPoint(route.routeData.floorPoints[0]);
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, nodes.Select(node => node.id));
        Assert.Equal($"InsertedNode_1_fromRoute_{route.routeData.id}", nodes[1].name);
    }

    [Fact]
    public void ClosingInTheEditorSetsTheIconsAndTheLineAndGizmosDrawBothPaths()
    {
        var route = scene.DrawRoute(Drive.L);
        // Node 2 is passive, so the icons read First, Active, Passive, Active.
        route.setPassive(2, true);
        route.editionStatus = false;
        var nodes = route.routeData.nodes;
        var floor = route.routeData.floorPoints;

        Assert.Equal(new[] { FreeRouteNode.NodeSprite.First, FreeRouteNode.NodeSprite.Active, FreeRouteNode.NodeSprite.Passive, FreeRouteNode.NodeSprite.Active },
            nodes.Select(node => node.nodeSprite));
        Assert.All(nodes, node => Drive.Near(node.nodePos, node.nodeUI.position));
        // The line is found by the route's id; its first and last positions match the floor path's
        // ends, and its collider mesh has two vertices per line position, the first pair centred
        // on the first position.
        var line = scene.editorManager._lineRenderers[route.routeData.id];
        var lineRenderer = line._unityEngineLineRender;
        Assert.Equal($"FreeRouteLineRenderer_Route_{route.routeData.id}", line.gameObject.name);
        Drive.Near(floor[0], lineRenderer.GetPosition(0));
        Drive.Near(floor[^1], lineRenderer.GetPosition(lineRenderer.positionCount - 1));
        var vertices = line._meshCollider.sharedMesh.vertices;
        Assert.Equal(lineRenderer.positionCount * 2, vertices.Length);
        Drive.Near(lineRenderer.GetPosition(0), (vertices[0] + vertices[1]) / 2);
        scene.editorManager.setRouteLineRendererEnabled(route, false);
        Assert.False(lineRenderer.enabled);

        Gizmos.lines.Clear();
        route.OnDrawGizmos();
        // Gizmos draw the clicked path in blue from the first click and the floor path in green
        // from its first point.
        Assert.Contains(Gizmos.lines, drawn => drawn.color.Equals(Color.blue) && drawn.from.Equals(Drive.L[0]));
        Assert.Contains(Gizmos.lines, drawn => drawn.color.Equals(Color.green) && drawn.from.Equals(floor[0]));
        // (0, 0, 20) lies below the second click, one of three 20 m legs into the L, so the logged
        // percent is about 1/3.
        var logged = Logged(() => route.debugLogNearestPointAndPercentage(new Vector3(0, 0, 20)));
        Assert.Equal(1 / 3f, float.Parse(logged), 3);
    }
}
