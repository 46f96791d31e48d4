/*
 * Drives the pocket for the local player, with no room, through the inventory keys. Storing a held
 * valuable hides it and shows its icon and value label. Releasing brings the valuable back ahead
 * of the player and into the player's grab. The tests also cover refused presses, the haul list,
 * death, a level restart, switching off, and a valuable destroyed while pocketed. PocketsApi
 * events and the log are checked along the way.
 */
using System.Collections.Generic;
using System.IO;
using Pockets.Api;
using UnityEngine;
using Xunit;

namespace Pockets.Tests
{
    public class SinglePlayerTests
    {
        [Fact]
        public void StoreHidesTheValuableInTheSlot()
        {
            World.Level();
            GameObject ring = World.Obj("Ring");
            // Ring goes into the haul list first so that storing can be seen to take it out.
            ring.GetComponent<ValuableObject>().AddToDollarHaulList();
            List<PocketEvent> stored = new List<PocketEvent>();
            PocketsApi.Stored += stored.Add;
            World.Store("Ring", 1);
            PocketsApi.Stored -= stored.Add;

            Assert.Contains("Slot 1 pressed holding Ring: asking to store it", World.Log.ToString());
            // With no room the player key is -1, and slot key 1 is stored as slot index 0.
            Assert.Contains("Stored Ring (value 250) in slot 0 of player -1", World.Log.ToString());
            Assert.True(World.Spot(1).IsOccupied());
            Assert.False(World.Spot(1).noItem.enabled);
            Assert.NotNull(World.Spot(1).inventoryIcon.sprite);
            Assert.Equal("$250", World.Label(1).text);
            // The stored valuable is hidden by a 0.01 scale, a disabled collider and a kinematic
            // body. The player's grab is also dropped, and Stored fires exactly once with Ring.
            Assert.Equal(0.01f, ring.transform.localScale.x, 4);
            Assert.False(ring.GetComponent<Collider>().enabled);
            Assert.True(ring.GetComponent<Rigidbody>().isKinematic);
            Assert.DoesNotContain(ring, ValuableObject.dollarHaulList);
            Assert.False(PhysGrabber.instance.grabbed);
            Assert.Equal(ring.GetComponent<ValuableObject>(), Assert.Single(stored).Valuable);
        }

        [Fact]
        public void PressesThatMustNotStoreLeaveTheValuable()
        {
            World.Level();
            // Vase is refused under the default Tiny limit.
            World.Store("Vase", 1);
            Assert.False(World.Pocketed("Vase").IsPocketed);

            World.Store("Grenade", 3);
            Assert.Equal("Grenade", World.Spot(3).currentItem.name);
            // Slot 3 holds the Grenade as an ordinary item. Pressing it while holding Watch leaves
            // Watch out and the slot's currentItem null.
            World.Store("Watch", 3);
            Assert.False(World.Pocketed("Watch").IsPocketed);
            Assert.Null(World.Spot(3).currentItem);

            World.Store("Ring", 1);
            PhysGrabber.instance.Grab(World.Obj("Watch").GetComponent<PhysGrabObject>());
            // Pressing straight after storing Ring, inside the 0.25 s cooldown, stores nothing.
            World.Press(2, false);
            Assert.False(World.Pocketed("Watch").IsPocketed);

            World.Obj("Pearl").GetComponent<ValuableObject>().AddToDollarHaulList();
            // After Extract, Pearl in the haul counts as committed and is refused.
            GameLevel.Extract();
            World.Store("Pearl", 3);
            Assert.Contains("Store refused for Pearl: the valuable is committed to an extraction", World.Log.ToString());

            World.Set("Enabled", "false");
            World.Log.GetStringBuilder().Clear();
            World.Store("Watch", 2);
            Assert.False(World.Pocketed("Watch").IsPocketed);
            // Once switched off, a press does not even log a store request.
            Assert.DoesNotContain("asking to store", World.Log.ToString());
        }

        [Fact]
        public void ReleaseBringsItBackAheadAsItWas()
        {
            World.Level();
            GameObject ring = World.Obj("Ring");
            // The spare collider starts disabled, so release is expected to re-enable only the
            // collider that storing turned off.
            Collider spare = ring.AddComponent<Collider>();
            spare.enabled = false;
            List<PocketEvent> removed = new List<PocketEvent>();
            PocketsApi.Removed += removed.Add;
            World.Store("Ring", 1);
            World.Press(1);
            PocketsApi.Removed -= removed.Add;

            // Facing the default way, the ring comes back 1.5 ahead of the player at height 1.6,
            // at full scale.
            World.AssertNear(new Vector3(0f, 1.6f, 1.5f), ring.transform.position);
            Assert.Equal(1f, ring.transform.localScale.x, 4);
            Assert.True(ring.GetComponent<Collider>().enabled);
            Assert.False(spare.enabled);
            Assert.False(ring.GetComponent<Rigidbody>().isKinematic);
            Assert.Single(removed);
            Assert.False(World.Spot(1).IsOccupied());
            Assert.False(World.Label(1).enabled);
            // The released ring is placed in the player's grab, and the grab ends by itself within
            // 2 s.
            Assert.Equal(ring.GetComponent<PhysGrabObject>(), PhysGrabber.instance.grabbedPhysGrabObject);
            UnityEngine.Time.Run(2f);
            Assert.False(PhysGrabber.instance.grabbed);
        }

        [Fact]
        public void ReleaseTowardAWallStopsAtTheHit()
        {
            World.Level();
            PlayerAvatar.instance.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            World.Store("Ring", 1);
            World.Press(1);

            // The wall's face is at x = 0.9; the ring's half-diagonal is 0.0866.
            World.AssertNear(new Vector3(0.9f - 0.0866f, 1.6f, 0f), World.Obj("Ring").transform.position);
        }

        [Fact]
        public void ValueLabelFollowsValueAndSettings()
        {
            World.Level("MaxValuableSize=Small");
            World.Store("Goblet", 2);
            Assert.Equal("$2.8K", World.Label(2).text);

            // 999.6 is shown as "$1000" rather than in K form, once 0.25 s has passed.
            World.Obj("Goblet").GetComponent<ValuableObject>().dollarValueCurrent = 999.6f;
            UnityEngine.Time.Run(0.25f);
            Assert.Equal("$1000", World.Label(2).text);

            World.Set("ShowSlotValue", "false");
            UnityEngine.Time.Run(0.25f);
            Assert.False(World.Label(2).enabled);

            // SlotValueRequired turns the label back on even with ShowSlotValue false. World.Level
            // resets it for the next test.
            PocketsApi.SlotValueRequired = true;
            UnityEngine.Time.Run(0.25f);
            Assert.True(World.Label(2).enabled);
        }

        [Fact]
        public void PocketedValuableStaysOutOfTheHaul()
        {
            World.Level();
            ValuableObject ring = World.Obj("Ring").GetComponent<ValuableObject>();
            World.Store("Ring", 1);
            // Adding a pocketed valuable to the haul list adds nothing, and after release it is
            // added normally.
            ring.AddToDollarHaulList();
            Assert.Empty(ValuableObject.dollarHaulList);

            World.Press(1);
            ring.AddToDollarHaulList();
            Assert.Contains(ring.gameObject, ValuableObject.dollarHaulList);
        }

        [Fact]
        public void DeathDropsPocketsUnlessKeptOrCancelled()
        {
            World.Level();
            World.Store("Ring", 1);
            PlayerAvatar.instance.PlayerDeathRPC(0);
            Assert.False(World.Pocketed("Ring").IsPocketed);
            World.AssertNear(PlayerAvatar.instance.transform.position, World.Obj("Ring").transform.position);

            World.Level("DropOnDeath=false");
            World.Store("Ring", 1);
            PlayerAvatar.instance.PlayerDeathRPC(0);
            Assert.True(World.Pocketed("Ring").IsPocketed);

            World.Level();
            World.Store("Ring", 1);
            // A PlayerDying handler that sets Cancel keeps the ring pocketed even with DropOnDeath
            // on.
            System.Action<PlayerDyingEventArgs> cancel = args => args.Cancel = true;
            PocketsApi.PlayerDying += cancel;
            PlayerAvatar.instance.PlayerDeathRPC(0);
            PocketsApi.PlayerDying -= cancel;
            Assert.True(World.Pocketed("Ring").IsPocketed);
        }

        [Fact]
        public void LevelStartReadsTheFileAndEmptiesPockets()
        {
            World.Level();
            World.Store("Ring", 1);
            // Only the file is edited, not the live entry, so the Small limit can take effect only
            // by being read at level start.
            File.WriteAllText(World.ConfigPath, File.ReadAllText(World.ConfigPath).Replace("MaxValuableSize = Tiny", "MaxValuableSize = Small"));
            GameLevel.Build();
            UnityEngine.Time.Step();
            // Find(-1) can return null after the rebuild, which is counted as zero occupied.
            Assert.Equal(0, PocketsApi.Find(-1)?.State.OccupiedCount ?? 0);

            World.Store("Goblet", 1);
            // The Goblet fits under Small, which shows the new limit came from the file.
            Assert.True(World.Pocketed("Goblet").IsPocketed);
        }

        [Fact]
        public void SwitchingOffDropsEverythingSideBySide()
        {
            World.Level("MaxValuableSize=Medium");
            World.Store("Ring", 1);
            World.Store("Goblet", 2);
            World.Store("Vase", 3);
            World.Set("Enabled", "false");

            // The three valuables drop 0.25 apart in slot order, centred on x = 0.
            Assert.Contains("Pockets switched off: dropping 3 stored valuable(s)", World.Log.ToString());
            Assert.Equal(-0.25f, World.Obj("Ring").transform.position.x, 3);
            Assert.Equal(0f, World.Obj("Goblet").transform.position.x, 3);
            Assert.Equal(0.25f, World.Obj("Vase").transform.position.x, 3);

            World.Store("Ring", 1);
            // While switched off, storing is refused.
            Assert.False(World.Pocketed("Ring").IsPocketed);
        }

        [Fact]
        public void DestroyedWhilePocketedFreesTheSlot()
        {
            World.Level();
            World.Store("Ring", 1);
            List<PocketEvent> removed = new List<PocketEvent>();
            PocketsApi.Removed += removed.Add;
            // Destroying a pocketed valuable fires Removed once with a null Valuable. The slot is
            // freed and its noItem shows again.
            Object.Destroy(World.Obj("Ring"));
            PocketsApi.Removed -= removed.Add;

            Assert.Null(Assert.Single(removed).Valuable);
            Assert.False(World.Spot(1).IsOccupied());
            Assert.True(World.Spot(1).noItem.enabled);
            Assert.Equal(0, PocketsApi.Find(-1).State.OccupiedCount);
        }
    }
}
