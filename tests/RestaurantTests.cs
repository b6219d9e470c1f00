/*
 * Checks what a world load builds under the VelreLix_World root: the new models, the solid blocks
 * and three order counters, with old pieces hidden and a count of repainted surfaces logged. A
 * second test changes settings between loads to check the dining-room and restyle branches. It
 * also checks that returning to the menu removes the root and that the next load builds exactly
 * once. Spawned lists the names of everything under the root, and Builds counts the build message
 * in a log slice.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using UnityEngine;
using Xunit;

namespace Tests;

public class RestaurantTests
{
    /// <summary>
    /// Skip(1) drops the root's own Transform, which GetComponentsInChildren returns first.
    /// </summary>
    private static string[] Spawned() => GameObject.Find("VelreLix_World").GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.name).ToArray();
    private static int Builds(string log) => Regex.Matches(log, "is now a Taco Bell").Count;

    [Fact]
    public void RestaurantIsBuiltOnceWithCountersAtTheRegisters()
    {
        var mark = Host.Mark;
        Host.World();
        // Extra frames after the load check that no second build follows.
        Host.Frames(3);
        Assert.Equal(1, Builds(Host.LogSince(mark)));
        Assert.Contains("(7 surfaces repainted, 6 old pieces hidden)", Host.LogSince(mark));
        Assert.Equal(new[] { "TB_tb_facade", "TB_tb_pylon", "TB_tb_menuboard", "TB_tb_interior", "TB_tb_kitchen" }, Spawned().Take(5));
        Assert.Equal(6, Spawned().Count(n => n == "TB_Solid"));
        Assert.NotNull(GameObject.Find("@Businesses/Taco Ticklers/Fast Food Booth/TB_tb_booth"));
        // The first LOD group found must be forced to its first level.
        Assert.Equal(0, Object.FindObjectOfType<LODGroup>().forcedLOD);
        var counters = Host.Counters();
        Assert.Equal(3, counters.Length);
        // Every counter has the same prompt at the default $2, a range of 3, and layer 11.
        Assert.All(counters, c => Assert.Equal(("Order a Crunchy Taco ($2)", 3f, 11), (c.Message, c.MaxInteractionRange, c.gameObject.layer)));
        Assert.Equal(-30.7f, counters[1].transform.position.x, 3);
    }

    [Fact]
    public void RuleBranchesAndRebuilds()
    {
        // Without the retro dining room the inside stays and only the boxes of the retro rule are made.
        Host.Settings("RetroDiningRoom = false");
        // The mark is taken after the settings are written, so only this load's log is read.
        var mark = Host.Mark;
        Host.World();
        Assert.Contains("(5 surfaces repainted, 5 old pieces hidden)", Host.LogSince(mark));
        Assert.Equal(2, Spawned().Count(n => n == "TB_Solid"));
        Assert.DoesNotContain("TB_tb_interior", Spawned());
        // The original booth's renderer stays on when the dining room is skipped.
        Assert.True(GameObject.Find("@Businesses/Taco Ticklers/Fast Food Booth").GetComponent<Renderer>().enabled);

        // Restyle off: the counters alone.
        Host.Settings("Restyle = false");
        Host.World();
        Assert.Equal(new[] { "TB_OrderCounter", "TB_OrderCounter", "TB_OrderCounter" }, Spawned());
        // With restyling off, the roof keeps its original material.
        Assert.Equal("fast food door mat", GameObject.Find("@Businesses/Taco Ticklers/fastfoodrestaurant/SideRoof").GetComponent<Renderer>().sharedMaterials[0].name);

        // Back from the menu, the new business is built again, once.
        Host.Settings("");
        mark = Host.Mark;
        GameHost.LoadMenu();
        Host.Frames(2);
        // The menu load removes the whole root.
        Assert.Null(GameObject.Find("VelreLix_World"));
        Host.World();
        Host.Frames(2);
        // One build message in the slice taken before the menu load means the new world was built
        // once.
        Assert.Equal(1, Builds(Host.LogSince(mark)));
    }
}
