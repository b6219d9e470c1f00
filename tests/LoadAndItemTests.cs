/*
 * Checks that the mod loads without errors and that its taco item is registered with the expected
 * name, price and model sizes, and that it survives the registry's removal of runtime items. It
 * also checks that values written to the settings file change the sign colour, the counter prompt,
 * the price and what eating restores. The tests depend on the one boot done by Host.
 */
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadAndItemTests
{
    [Fact]
    public void LoaderStartsTheModThroughItsMelonInfo()
    {
        // Reads the whole log, because loading happened in Host's static constructor.
        Assert.Contains("[Zaldeno-TacoBell] Zaldeno-TacoBell loaded.", Host.Log);
        Assert.DoesNotContain("[ERROR]", Host.Log);
    }

    [Fact]
    public void TacoIsClonedFromThePlainItemAndPutBackAfterRemoveRuntimeItems()
    {
        var def = (StorableItemDefinition)Registry.Instance._GetItem("crunchytaco");
        Assert.Equal(("Crunchy Taco", 2f), (def.Name, def.BasePurchasePrice));
        // cash is named first but is a subclass; the scan finds the plain banana.
        var held = def.Equippable.GetComponentsInChildren<MeshFilter>(true);
        // The first filter is the cloned "Model", whose renderer must be off so only the added
        // taco mesh shows.
        Assert.Equal(new[] { "Model", "TB_taco" }, held.Select(f => f.name));
        Assert.False(held[0].GetComponent<Renderer>().enabled);
        // World width is the mesh bound times its local scale: a bound of 0.6 at scale 0.2 gives
        // 0.12, compared to four decimals.
        Assert.Equal(0.12f, held[1].sharedMesh.bounds.size.x * held[1].transform.localScale.x, 4);
        var stored = def.StoredItem.GetComponentsInChildren<MeshFilter>(true)[1];
        Assert.Equal(0.2f, stored.sharedMesh.bounds.size.x * stored.transform.localScale.x, 4);

        Registry.Instance.RemoveRuntimeItems();
        // After the registry removes runtime items, the id must still resolve.
        Assert.True(Registry.ItemExists("crunchytaco"));
    }

    [Fact]
    public void SettingsTakeEffectFromTheFile()
    {
        Host.World();
        // This load still has the brightness that was read at boot.
        var sign = GameObject.Find("VelreLix_World/TB_tb_pylon").GetComponent<Renderer>().sharedMaterials[0];
        Assert.Contains("_EmissionColor=(1, 0.6, 1.8)", sign.ToString());

        Host.Settings("Restyle = false\nTacoPrice = 3\nHealthPerTaco = 5\nStaminaPerTaco = 10\nVerboseLogging = true");
        var mark = Host.Mark;
        Host.World();
        Assert.Equal("Order a Crunchy Taco ($3)", Host.Counters()[0].Message);
        Host.Counters()[0].StartInteract();
        Host.Inventory.Equip(0);
        GameHost.Frame(click: true);
        Host.Frames(60);
        // Settings are reset before the asserts, so a failing assert leaves defaults for the later
        // tests.
        Host.Settings("");
        Assert.Contains("(0 surfaces repainted, 0 old pieces hidden)", Host.LogSince(mark));
        Assert.Contains("[verbose] Ate a Crunchy Taco.", Host.LogSince(mark));
        // A world load sets cash, health and stamina to 50 each. A $3 order gives 47, and one taco
        // adds 5 health and 10 stamina.
        Assert.Equal((47f, 55f, 60f), Host.CashHealthStamina);
    }
}
