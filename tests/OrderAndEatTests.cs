/*
 * Drives the first counter and the held taco frame by frame. It checks charging, refusals for
 * missing cash or a full hotbar, the three-step eating animation, and what eating restores. Order
 * reloads the world, which resets cash and inventory, sets the cash, then interacts a given number
 * of times. Tacos reads the stack in the first hotbar slot and counts an empty slot as zero.
 */
using System.Linq;
using Il2CppScheduleOne;
using UnityEngine;
using Xunit;

namespace Tests;

public class OrderAndEatTests
{
    private static void Order(int cash, int times)
    {
        Host.World();
        Host.Money.cashBalance = cash;
        for (var i = 0; i < times; i++) Host.Counters()[0].StartInteract();
    }

    private static int Tacos => Host.Inventory.hotbarSlots[0].ItemInstance?.Quantity ?? 0;

    [Fact]
    public void OrderingChargesAndAddsATaco()
    {
        var mark = Host.Mark;
        Order(5, 1);
        // 5 minus one $2 taco is 3.
        Assert.Equal((3f, 1), (Host.Money.cashBalance, Tacos));
        Assert.Contains("[sound] TB_Ding", Host.LogSince(mark));
        Assert.Contains("[notification] Crunchy Taco:", Host.LogSince(mark));
    }

    [Fact]
    public void OrderingIsRefusedWithoutCashOrRoom()
    {
        var mark = Host.Mark;
        Order(5, 3);
        // The cash goes from 5 to 3 to 1, and the third order needs 2 with 1 left, so it is
        // refused.
        Assert.Equal((1f, 2), (Host.Money.cashBalance, Tacos));
        Assert.Contains("[notification] Not enough cash:", Host.LogSince(mark));

        Host.World();
        var banana = Registry.Instance._GetItem("banana");
        // Each slot gets a full banana stack, so no slot can take a taco and the 50 cash stays
        // untouched.
        foreach (var slot in Host.Inventory.hotbarSlots) slot.ItemInstance = banana.GetDefaultInstance(20);
        Host.Counters()[0].StartInteract();
        Assert.Equal(50f, Host.Money.cashBalance);
        Assert.Contains("[notification] Inventory full:", Host.LogSince(mark));
    }

    [Fact]
    public void EatingTakesThreeChompsThenRestores()
    {
        Order(50, 2);
        Host.Inventory.Equip(0);
        var taco = Host.Inventory.Equippable.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "TB_taco");
        // The rest position is kept as a string, so later checks compare exact printed values.
        var rest = taco.transform.localPosition.ToString();
        var seen = "";
        var mark = Host.Mark;
        GameHost.Frame(click: true);
        for (var i = 0; i < 60; i++)
        {
            GameHost.Frame();
            // Each frame adds the mesh name, with "~" when the taco is moved from rest, or
            // "hidden" when its renderer is off.
            seen += taco.GetComponent<Renderer>().enabled ? taco.sharedMesh.name + (taco.transform.localPosition.ToString() != rest ? "~" : "") : "hidden";
        }
        // The pattern is the whole taco, then two bite meshes each shown moved, then a hidden
        // stretch, ending with the whole taco back.
        Assert.Matches("TB_taco~.*TB_taco_bite1~.*TB_taco_bite2~.*hidden.*TB_taco$", seen);
        // Splitting on the sound name gives one more piece than there are matches.
        Assert.Equal(3, Host.LogSince(mark).Split("[sound] TB_Crunch").Length - 1);
        // Two $2 orders from 50 leave 46. Eating one taco takes health and stamina from 50 to 65
        // and 90 at default settings.
        Assert.Equal((46f, 65f, 90f), Host.CashHealthStamina);
        Assert.Equal(1, Tacos);
        Assert.Equal(rest, taco.transform.localPosition.ToString());
    }

    [Fact]
    public void EatingWaitsForTheLockedCursorAndAbortsOnSwitch()
    {
        Order(50, 1);
        Host.Inventory.Equip(0);
        Cursor.lockState = CursorLockMode.None;
        GameHost.Frame(click: true);
        Host.Frames(60);
        // With the cursor unlocked the click is ignored, so both counts stay unchanged.
        Assert.Equal(1, Tacos);

        Cursor.lockState = CursorLockMode.Locked;
        GameHost.Frame(click: true);
        Host.Frames(8);
        // Switching slots eight frames into eating stops it, so the cash stays at 48 and health
        // and stamina stay at 50.
        Host.Inventory.Equip(1);
        Host.Frames(60);
        Assert.Equal(1, Tacos);
        Assert.Equal((48f, 50f, 50f), Host.CashHealthStamina);
    }
}
