/*
 * Runs the example end to end: the four clicks of the L are drawn and closed on the ground, then
 * the route plays until it stops by itself.
 */
using TellaDor.SimulatorModes;
using UnityEngine;
using Xunit;

public class BuildTests
{
    [Fact]
    public void FourClicksCloseOnTheGroundPlayAndStopAtTheLastNode()
    {
        var route = new PlaceholderScene(Mode.TrainingManager).DrawRoute(Drive.L);
        route.editionStatus = false;

        Assert.True(route._isClosed);
        Assert.All(route.routeData.floorPoints, point => Assert.Equal(0, point.y, 3));
        route.play();
        // About 60 m at a starting 10 m/s takes some 300 frames of 0.02 s.
        Assert.InRange(Drive.Frames(route), 250, 400);
        Drive.Near(new Vector3(20, 0, 40), route._character.transform.position);
    }
}
