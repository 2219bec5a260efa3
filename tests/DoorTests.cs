/*
 * Checks that the F12 test key hides the door's renderer and puts a collider named
 * ParanoiaDoorWall, in the Concrete material, in its place. About twelve seconds later the plug-in
 * logs that the doors are back, the door shows again and no collider of that name remains.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class DoorTests
{
    [Fact]
    public void TheDoorBehindThePlayerIsWalledOverInTheWallsMaterialAndComesBack()
    {
        TestHost.Start("[Director]\nUseGlobalTimer = false\n");
        Renderer door = Object.FindObjectOfType<DoorLock>().GetComponent<Renderer>();
        KeyTests.TestKeysOn();
        KeyTests.Press(Key.F12);
        Engine.Run(1f);

        Assert.False(door.enabled);
        // The ray starts at height 1 at z = -5 and looks five units further back over every layer,
        // ignoring triggers, so it hits the first solid collider there.
        Assert.True(Physics.Raycast(new Vector3(0f, 1f, -5f), Vector3.back, out RaycastHit hit, 5f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Equal("ParanoiaDoorWall", hit.collider.gameObject.name);
        Assert.Equal("Concrete", hit.collider.GetComponent<Renderer>().sharedMaterial.name);

        // Twelve seconds on top of the one already run let the effect run out, which the log line
        // and the re-enabled renderer confirm.
        Engine.Run(12f);
        Assert.Contains("Doors are back.", TestHost.Log);
        Assert.True(door.enabled);
        Assert.DoesNotContain(Object.FindObjectsOfType<Collider>(), c => c.gameObject.name == "ParanoiaDoorWall");
    }
}
