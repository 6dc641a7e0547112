/*
 * Plays the example L route with a few node settings changed per test and checks the character
 * frame by frame through Drive.Frames, at 0.02 s a frame. The expected numbers follow from a
 * starting speed of 10 m/s, which the loop test checks after a restart.
 */
using UnityEngine;
using Xunit;

public class PlayTests
{
    [Fact]
    public void SpeedStartsAtTheInitialSpeedAcceleratesAndIsCappedByTheMaxSpeed()
    {
        var route = Drive.Play(r =>
        {
            r.setAcceleration(0, 2);
            r.setMaxSpeed(0, 12);
        });

        Drive.Frames(route, 25);
        // 25 frames are 0.5 s; at 2 m/s² the speed goes from 10 to 10 + 2 × 0.5 = 11.
        Assert.Equal(11, route._character.speed.magnitude, 2);
        Drive.Frames(route, 50);
        // 50 more frames would reach 10 + 2 × 1.5 = 13, so the cap of 12 must hold the speed,
        // within the small range allowed.
        Assert.InRange(route._character.speed.magnitude, 11.89f, 12.03f);
    }

    [Fact]
    public void BrakingLeavesTheCharacterStandingInTheBrakingNodesStretch()
    {
        // A brake intensity of 10 on node 1 must stop the character within that node's stretch
        // from z 20 to z 40, still on node 1 after 400 frames.
        var route = Drive.Play(r => r.setBrakeIntensity(1, 10));

        Drive.Frames(route, 400);
        Assert.Equal(1, route._currentNode);
        Assert.InRange(route._character.transform.position.z, 20, 40);
        Assert.Equal(0, route._character.speed.magnitude);
    }

    [Fact]
    public void ForcedSpeedHoldsAndABackwardsNodeFacesAgainstTheMotion()
    {
        var route = Drive.Play(r =>
        {
            r.setForceSpeedBool(0, true);
            r.setForcedSpeed(0, 5);
            r.setBackwards(0, true);
        });

        Drive.Frames(route, 25);
        var before = route._character.transform.position;
        Drive.Frames(route, 1);
        Assert.Equal(5, route._character.speed.magnitude, 3);
        // At a forced 5 m/s one frame moves 5 × 0.02 = 0.1 m, and the backwards node makes that
        // step point against the facing direction.
        Assert.Equal(5 * 0.02f, (route._character.transform.position - before).magnitude, 3);
        Assert.True(Vector3.Dot(route._character.transform.position - before, route._character.transform.forward) < 0);
    }

    [Fact]
    public void WithoutLoopItStopsAtTheEndAndShowsTheLineWithLoopItStartsAgain()
    {
        var scene = new PlaceholderScene(TellaDor.SimulatorModes.Mode.TrainingManager);
        var route = scene.DrawRoute(Drive.L);
        route.editionStatus = false;
        scene.editorManager.setRouteLineRendererEnabled(route, false);
        route.play();

        // Without loop the frame loop ends by itself; the line renderer disabled before play is on
        // again, and the character is at the floor path's end.
        var frames = Drive.Frames(route);
        Assert.True(scene.editorManager._lineRenderers[route.routeData.id]._unityEngineLineRender.enabled);
        Drive.Near(route.routeData.floorPoints[^1], route._character.transform.position);

        // With loop on, the same number of frames must leave the route playing, back at the start
        // at 10 m/s.
        route.routeData.loop = true;
        route.play();
        Drive.Frames(route, frames);
        Assert.True(route.isPlaying);
        Drive.Near(route.routeData.floorPoints[0], route._character.transform.position);
        Assert.Equal(10, route._character.speed.magnitude, 3);
    }

    [Fact]
    public void StopHaltsAndStopsTheAnimationResumeGoesOnFromThere()
    {
        var route = Drive.Play(r => r.setEntity("Pedestrian"));
        Drive.Frames(route, 50);

        // After stop, ten more frames leave the pedestrian where it was, with its animator
        // disabled and its Speed parameter at 0.
        route.stop();
        var stoppedAt = route._character.transform.position;
        Drive.Frames(route, 10);
        Assert.Equal(stoppedAt, route._character.transform.position);
        Assert.False(route._character.animator.enabled);
        Assert.Equal(0, route._character.animator.GetFloat("Speed"));

        // Resume moves the character on from the stopped place, less than 0.5 away after one
        // frame; after another stop, setRoutePlay(true) plays again.
        route.resume();
        Drive.Frames(route, 1);
        Drive.Near(stoppedAt, route._character.transform.position, 0.5f);
        Assert.NotEqual(stoppedAt, route._character.transform.position);
        route.stop();
        route.setRoutePlay(true);
        Assert.True(route.isPlaying);
    }

    [Fact]
    public void LightsAndBrakeLightsFollowEachNode()
    {
        var route = Drive.Play(r =>
        {
            r.setLights(1, true);
            r.setBrakeIntensity(2, 0.5f);
        });
        var block = new MaterialPropertyBlock();

        // Node 0 has neither setting, node 1 has lights and node 2 braking; each pass waits until
        // the route reaches that node, then expects 8 only in the property that the node sets.
        for (var node = 0; node < 3; node++)
        {
            while (route._currentNode < node)
            {
                Drive.Frames(route, 1);
            }

            route._character.graphicsDescriptor.ChasisRenderer.GetPropertyBlock(block);
            Assert.Equal(node == 1, route._character.lights);
            Assert.Equal(node == 1 ? 8 : 0, block.GetFloat("_PositionDips"));
            Assert.Equal(node == 2 ? 8 : 0, block.GetFloat("_Brakes"));
        }
    }

    [Fact]
    public void WheelsSpinBySpeedOverRadiusAndTheFrontWheelsSteerInTheTurn()
    {
        var route = Drive.Play(r => { });
        var car = route._character.transform;
        Transform front = car.GetChild(2), rear = car.GetChild(4);

        var spin = rear.GetChild(0).localRotation;
        Drive.Frames(route, 1);
        // One frame at 10 m/s over a radius of 0.3 spins the rear wheel 0.2 / 0.3 ≈ 0.667 rad,
        // about 38.2°.
        Assert.Equal(0.02f * 10 / 0.3f * Mathf.Rad2Deg, Drive.Angle(spin, rear.GetChild(0).localRotation), 1);

        Drive.Frames(route, 50);
        // On the first straight the front wheels point as the car does; once the route reaches
        // node 2, the corner of the L, they differ by more than 1° while the rear wheels stay
        // aligned.
        Assert.True(Drive.Angle(front.rotation, car.rotation) < 0.1f);
        while (route._currentNode < 2)
        {
            Drive.Frames(route, 1);
        }

        Assert.True(Drive.Angle(front.rotation, car.rotation) > 1);
        Assert.True(Drive.Angle(rear.rotation, car.rotation) < 0.1f);
    }

    [Theory]
    [InlineData("Pedestrian")]
    [InlineData("WheelChair")]
    [InlineData("Bicycle")]
    [InlineData("Ball")]
    public void AnimatedPartsFollowTheSpeed(string entity)
    {
        var route = Drive.Play(r => r.setEntity(entity));
        Drive.Frames(route, 25);
        var character = route._character;
        var body = character.isBall ? character.transform.GetChild(0).localRotation : default;
        // One more frame is run after 25, and the speed it ends with sets what each kind's
        // animated part must show.
        Drive.Frames(route, 1);
        var speed = character.speed.magnitude;

        switch (entity)
        {
            case "Pedestrian":
                // The pedestrian's Speed parameter is the speed times 3.6, its value in km/h for a
                // speed in m/s, with the animator at speed 1; the wheelchair puts that value into
                // the animator speed, and the bicycle divides the speed by a fixed constant.
                Assert.Equal(speed * 3.6f, character.animator.GetFloat("Speed"), 3);
                Assert.Equal(1, character.animator.speed);
                break;
            case "WheelChair":
                Assert.Equal(speed * 3.6f, character.animator.speed, 3);
                break;
            case "Bicycle":
                Assert.Equal(speed / 3.958407f, character.animator.speed, 3);
                break;
            case "Ball":
                // The ball's body turns by the frame's distance over a radius of 0.106, in
                // degrees.
                var roll = 0.02f * speed / 0.106f * Mathf.Rad2Deg;
                Assert.Equal(roll, Drive.Angle(body, character.transform.GetChild(0).localRotation), 1);
                break;
        }
    }
}
