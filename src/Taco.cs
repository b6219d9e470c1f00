/*
 * Adds a consumable taco item to the game's item registry and lets the player buy it for cash and
 * eat it while holding it. TacoItem clones a plain vanilla storable definition, renames and
 * reprices it, and puts the taco mesh from ModelLoader into copies of its held and stored prefabs.
 * The finished definition is kept in the static Def, and two Harmony postfixes re-run registration
 * when the registry starts and after it removes runtime items. Order charges cash and adds one
 * instance to the inventory. TacoEating.Tick starts the Eat coroutine, which animates three bites
 * through Pose, takes one from the equipped slot and restores health and stamina; the s_eating
 * flag keeps a second coroutine from starting while one runs.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using System;
using UnityEngine;

namespace VelreLix
{
    /// <summary>The Crunchy Taco: a real item cloned from a vanilla one with its equipped and stored models swapped for ours, bought for cash, held and eaten on the crosshair.</summary>
    internal static class TacoItem
    {
        /// <summary>
        /// Used as both the registry key and the clone's name and ID. Tick and StillHolding compare
        /// the equipped item's ID against it, so changing it changes which held items count as
        /// tacos.
        /// </summary>
        public const string Id = "crunchytaco";

        /// <summary>
        /// Built at most once and then reused. It stays null while no registry is found or no base
        /// item fits, and Order then returns without any notification.
        /// </summary>
        public static StorableItemDefinition Def;
        /// <summary>
        /// An inactive, hidden object kept across scene loads. The reskinned prefab copies are
        /// parented here, so they stay inactive and survive scene changes.
        /// </summary>
        private static GameObject s_templateRoot;
        private static Registry s_registry;

        public static void OnRegistryReady(Registry reg)
        {
            // Storing the instance from the Start postfix means Reg does not need a scene search
            // later.
            s_registry = reg;
            EnsureRegistered();
        }

        private static Registry Reg
        {
            get
            {
                // The scene is searched only when no Start postfix has supplied a registry. A
                // failed search is swallowed and leaves null, which turns EnsureRegistered into a
                // no-op.
                if (s_registry == null)
                {
                    try { s_registry = UnityEngine.Object.FindObjectOfType<Registry>(); } catch { }
                }

                return s_registry;
            }
        }

        /// <summary>Builds the definition once and hands it to the game's registry. Safe to call repeatedly.</summary>
        public static void EnsureRegistered()
        {
            Registry reg = Reg;
            if (reg == null) { return; }

            try
            {
                if (Def == null) { Build(reg); }
                // Def is built once but added again whenever the registry lacks Id. This is how
                // the RemoveRuntimeItems postfix puts the item back.
                if (Def != null && !Registry.ItemExists(Id)) { reg.AddToRegistry(Def); }
            }
            catch (Exception ex) { TacoBellMod.Log.Error("Registering the Crunchy Taco failed: " + ex); }
        }

        // A plain, stackable item we can clone without inheriting any behaviour, equipping script or station hook.
        private static readonly string[] BaseCandidates = { "goldbar", "rdx", "cash", "flashlight", "gasoline" };

        /// <summary>
        /// Tries the named candidates in order and then any plain storable item that has both held
        /// and stored prefabs. Named candidates are accepted even without those prefabs; in that
        /// case Build leaves those fields as they were copied from the base. Returns null when
        /// nothing matches.
        /// </summary>
        private static StorableItemDefinition FindBase(Registry reg)
        {
            foreach (string id in BaseCandidates)
            {
                ItemDefinition def = reg._GetItem(id, false);
                StorableItemDefinition sid = def != null ? def.TryCast<StorableItemDefinition>() : null;
                if (sid != null && IsPlain(sid)) { return sid; }
            }

            foreach (ItemDefinition def in reg.GetAllItems())
            {
                StorableItemDefinition sid = def != null ? def.TryCast<StorableItemDefinition>() : null;
                if (sid != null && IsPlain(sid) && sid.Equippable != null && sid.StoredItem != null) { return sid; }
            }

            return null;
        }

        private static bool IsPlain(StorableItemDefinition s)
            => s.GetIl2CppType().FullName == "ScheduleOne.ItemFramework.StorableItemDefinition";

        private static void Build(Registry reg)
        {
            StorableItemDefinition baseDef = FindBase(reg);
            if (baseDef == null)
            {
                TacoBellMod.Log.Error("No plain vanilla item to base the taco on; the Crunchy Taco can't be registered.");
                return;
            }

            TacoBellMod.Verbose("Building the Crunchy Taco from '" + baseDef.ID + "'.");

            if (s_templateRoot == null)
            {
                s_templateRoot = new GameObject("VelreLix_Templates");
                s_templateRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_templateRoot);
                s_templateRoot.hideFlags = HideFlags.HideAndDontSave;
            }

            // Instantiate copies the ScriptableObject, so the edits below change only the clone
            // and leave the vanilla item's fields as they are.
            StorableItemDefinition def = UnityEngine.Object.Instantiate(baseDef);
            def.name = Id;
            def.ID = Id;
            def.Name = "Crunchy Taco";
            def.Description = "A Taco Bell Crunchy Taco: seasoned beef, lettuce and cheese in a crunchy corn shell. Hold it and click to eat. Restores a little health and stamina.";
            def.Icon = ModelLoader.Icon("taco_icon");
            def.Category = EItemCategory.Consumable;
            def.StackLimit = 10;
            def.legalStatus = ELegalStatus.Legal;

            // The price is read once, at build time. Order reads the config again on each call and
            // clamps it at zero, so the amount actually charged follows config changes while
            // BasePurchasePrice keeps the value from the first build.
            def.BasePurchasePrice = TacoBellMod.Cfg.TacoPrice.Value;
            def.ResellMultiplier = 0.5f;
            def.RequiresLevelToPurchase = false;

            // No station item of our own; a clone of a station pickup would flag us as one.
            def.StationItem = null;
            // Keeps Unity from unloading the clone during unused-asset cleanup, since no scene
            // references it.
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;

            try
            {
                if (baseDef.Equippable != null)
                {
                    // The 0.12 fixes the held taco's longest side at 0.12 units instead of
                    // matching the base item's held mesh. Each swap has its own try, so a failed
                    // swap leaves the base prefab in place while the other swap still runs and Def
                    // is still set.
                    def.Equippable = Reskin(baseDef.Equippable.gameObject, "crunchytaco_Equippable", 0.12f).GetComponent<Equippable>();
                }
            }
            catch (Exception ex) { TacoBellMod.Log.Warning("Taco: held model swap failed: " + ex.Message); }

            try
            {
                if (baseDef.StoredItem != null)
                {
                    // No size is passed here, so the stored model takes the base model's measured
                    // rendered size.
                    def.StoredItem = Reskin(baseDef.StoredItem.gameObject, "crunchytaco_Stored").GetComponent<StoredItem>();
                }
            }
            catch (Exception ex) { TacoBellMod.Log.Warning("Taco: storage model swap failed: " + ex.Message); }

            Def = def;
        }

        /// <summary>
        /// Clones an item pose prefab (which keeps the game's own scale, offsets and item components) and puts our taco inside it, fitted to the original's rendered size, so it inherits
        /// its position and scale without rewriting the Equippable's anchors or the stored-item transform ourselves.
        /// </summary>
        private static GameObject Reskin(GameObject prefab, string name, float realSize = 0f)
        {
            // worldPositionStays false keeps the prefab's local transform. Parenting under the
            // inactive root keeps the copy from becoming active in the scene.
            GameObject clone = UnityEngine.Object.Instantiate(prefab, s_templateRoot.transform, false);
            clone.name = name;

            // Size it off what the game actually renders, not the source mesh's own (unspecified) units. Walk the source meshes' bounds, then hide
            // them.
            Transform root = clone.transform;
            // Bounds are gathered in the clone root's local space: each mesh-local corner goes
            // through that mesh's localToWorld matrix and then the root's worldToLocal matrix.
            Matrix4x4 inverseRoot = root.worldToLocalMatrix;
            bool any = false;
            Bounds rendered = new Bounds();

            foreach (MeshFilter filter in clone.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                if (filter.sharedMesh == null || renderer == null) { continue; }

                Matrix4x4 toRoot = inverseRoot * filter.transform.localToWorldMatrix;
                Bounds b = filter.sharedMesh.bounds;

                // Visits the eight corners of the mesh's box, with bits of i choosing minus or
                // plus extent on each axis; for example, i = 5 (binary 101) gives +x, -y, +z.
                // Transforming every corner keeps the box correct for rotated or scaled children.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 local = toRoot.MultiplyPoint3x4(corner);

                    if (!any)
                    {
                        // The first corner seeds a zero-size box. Without it, Encapsulate would
                        // also take in the origin of the default Bounds.
                        rendered = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else { rendered.Encapsulate(local); }
                }

                // A renderer is hidden only after its mesh has been measured. Meshes without a
                // Renderer are neither measured nor hidden.
                renderer.enabled = false;
            }

            // Skinned meshes are hidden but not measured, so a base whose visuals are all skinned
            // falls back to the 0.17 size.
            foreach (SkinnedMeshRenderer skinned in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { skinned.enabled = false; }

            GameObject taco = ModelLoader.Spawn("taco", root, worldPositionStays: true);
            Bounds tacoBounds = ModelLoader.Get("taco").Mesh.bounds;
            float longest = Mathf.Max(tacoBounds.size.x, Mathf.Max(tacoBounds.size.y, tacoBounds.size.z));
            // Precedence is an explicit realSize, then the longest side of the measured bounds,
            // then 0.17. For example, measured bounds of 0.3×0.1×0.2 against a taco mesh whose
            // longest side is 2.0 give a scale of 0.3 / 2.0 = 0.15.
            float targetSize = realSize > 0f ? realSize : (any ? Mathf.Max(rendered.size.x, Mathf.Max(rendered.size.y, rendered.size.z)) : 0.17f);
            float scale = longest > 0f ? targetSize / longest : 1f;

            taco.transform.localScale = Vector3.one * scale;

            // Bottom of the taco rests on the bottom of the render bounds, centred on the X/Z footprint, so non-uniform source meshes don't make it
            // sink or float when uniformly scaled.
            Vector3 anchor = any ? new Vector3(rendered.center.x, rendered.min.y, rendered.center.z) : Vector3.zero;
            // Subtracts the taco's scaled bottom-centre so that point lands on the anchor. With
            // anchor (0, -0.05, 0), a taco min.y of -1 with a centred x and z, and a scale of
            // 0.15, the result is (0, -0.05, 0) - (0, -0.15, 0) = (0, 0.1, 0).
            taco.transform.localPosition = anchor - new Vector3(tacoBounds.center.x, tacoBounds.min.y, tacoBounds.center.z) * scale;
            // Only this object's layer is set, not the layers of its children.
            taco.layer = clone.layer;

            return clone;
        }

        /// <summary>Adds one taco, charged in cash. Reports through a notification whether it worked.</summary>
        public static void Order()
        {
            try
            {
                EnsureRegistered();
                if (Def == null) { return; }

                // Nothing happens before the money and inventory singletons exist, for example
                // outside a loaded game.
                if (!NetworkSingleton<MoneyManager>.InstanceExists || !PlayerSingleton<PlayerInventory>.InstanceExists) { return; }

                MoneyManager money = NetworkSingleton<MoneyManager>.Instance;
                PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
                // A negative configured price becomes 0, which also skips ChangeCashBalance and
                // makes the taco free.
                int price = Mathf.Max(0, TacoBellMod.Cfg.TacoPrice.Value);

                if (money.cashBalance < price)
                {
                    Game.Notify("Not enough cash", $"A Crunchy Taco is ${price} cash.", 4f);
                    return;
                }

                // The same quantity-1 instance is checked for fit and then added. Cash is charged
                // only after both the cash check and the space check pass.
                ItemInstance instance = Def.GetDefaultInstance(1);
                if (!inventory.CanItemFitInInventory(instance, 1))
                {
                    Game.Notify("Inventory full", "Make room for your taco.", 4f);
                    return;
                }

                if (price > 0) { money.ChangeCashBalance(-price, true, true); }
                inventory.AddItemToInventory(instance);
                Sfx.Ding();
                Game.Notify("Crunchy Taco", "Thanks for choosing Taco Bell! Hold it and click to eat.", 4f);
            }
            catch (Exception ex) { TacoBellMod.Log.Error("Ordering failed: " + ex); }
        }
    }

    /// <summary>Eating: holding the taco and clicking brings it to the crosshair for three chomps; when it's finished one is taken from the held stack and health and stamina are restored.</summary>
    internal static class TacoEating
    {
        /// <summary>
        /// Set from the first line of Eat until its last line. While it is set, Tick returns at
        /// once, so clicks during a bite start no second coroutine.
        /// </summary>
        private static bool s_eating;

        /// <summary>Called each frame; starts the chomp when the held taco is clicked while the cursor is locked.</summary>
        public static void Tick()
        {
            if (s_eating) { return; }

            try
            {
                if (!PlayerSingleton<PlayerInventory>.InstanceExists) { return; }
                PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;

                ItemInstance held = inventory.EquippedItem;
                if (held == null || held.ID != TacoItem.Id) { return; }
                // Requiring a locked cursor keeps clicks on open menus from starting a bite.
                if (Cursor.lockState != CursorLockMode.Locked) { return; }
                if (!GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) { return; }

                MelonCoroutines.Start(Eat(inventory));
            }
            catch (Exception ex) { TacoBellMod.Verbose("Eat check failed: " + ex.Message); }
        }

        /// <summary>
        /// Looks for the taco mesh inside the current equipped model by mesh name or object name.
        /// When nothing matches it returns null, and Eat still plays the bites, consumes one and
        /// heals without moving any model.
        /// </summary>
        private static MeshFilter HeldTaco(PlayerInventory inventory)
        {
            Equippable equippable = inventory.Equippable;
            if (equippable == null) { return null; }

            foreach (MeshFilter filter in equippable.GetComponentsInChildren<MeshFilter>(true))
            {
                if ((filter.sharedMesh != null && filter.sharedMesh.name == "TB_taco") || filter.name == "TB_taco") { return filter; }
            }

            return null;
        }

        private static bool StillHolding(PlayerInventory inventory)
        {
            ItemInstance held = inventory.EquippedItem;
            return held != null && held.ID == TacoItem.Id;
        }

        /// <summary>
        /// Three bites, each rising over 0.22 s, crunching and swapping the mesh, lowering over
        /// 0.25 s and pausing 0.3 s, take about 2.3 s in all. Stepping k by deltaTime divided by
        /// the duration makes each phase last about the same time at any frame rate.
        /// </summary>
        private static System.Collections.IEnumerator Eat(PlayerInventory inventory)
        {
            s_eating = true;

            MeshFilter taco = HeldTaco(inventory);
            Transform t = taco != null ? taco.transform : null;
            // The rest pose is captured before any movement, so the final restore returns the
            // model there even after an abort.
            Vector3 restPos = t != null ? t.localPosition : Vector3.zero;
            Quaternion restRot = t != null ? t.localRotation : Quaternion.identity;

            // Sets the mesh shown after each bite: two partial meshes, then the renderer is hidden
            // after the third.
            string[] stages = { "taco_bite1", "taco_bite2", null };
            bool aborted = false;

            for (int bite = 0; bite < 3; bite++)
            {
                for (float k = 0f; k < 1f; k += Time.deltaTime / 0.22f)
                {
                    // Switching away from the taco during any rise or lowering, including the
                    // third bite's, aborts the whole eat. The quantity change and healing are then
                    // skipped; the pause loops do not check.
                    if (!StillHolding(inventory)) { aborted = true; break; }
                    Pose(t, restPos, restRot, Mathf.SmoothStep(0f, 1f, k));
                    yield return null;
                }

                if (aborted) { break; }

                Sfx.Crunch();

                if (taco != null)
                {
                    if (stages[bite] != null) { taco.sharedMesh = ModelLoader.Get(stages[bite]).Mesh; }
                    else { taco.GetComponent<Renderer>().enabled = false; }
                }

                for (float k = 0f; k < 1f; k += Time.deltaTime / 0.25f)
                {
                    if (!StillHolding(inventory)) { aborted = true; break; }
                    Pose(t, restPos, restRot, 1f - Mathf.SmoothStep(0f, 1f, k));
                    yield return null;
                }

                if (aborted) { break; }

                for (float wait = 0f; wait < 0.3f; wait += Time.deltaTime) { yield return null; }
            }

            if (!aborted)
            {
                try
                {
                    HotbarSlot slot = inventory.equippedSlot;
                    // One is taken only if the equipped slot still holds a taco when the bites
                    // end.
                    if (slot != null && slot.ItemInstance != null && slot.ItemInstance.ID == TacoItem.Id)
                    {
                        slot.ChangeQuantity(-1, false);
                    }

                    Il2CppScheduleOne.PlayerScripts.Player local = Il2CppScheduleOne.PlayerScripts.Player.Local;
                    // Health and stamina amounts are read from config each time a taco is
                    // finished.
                    if (local != null && local.Health != null) { local.Health.RecoverHealth(TacoBellMod.Cfg.HealthPerTaco.Value); }

                    if (PlayerSingleton<PlayerMovement>.InstanceExists)
                    {
                        PlayerSingleton<PlayerMovement>.Instance.ChangeStamina(TacoBellMod.Cfg.StaminaPerTaco.Value, true);
                    }

                    TacoBellMod.Verbose("Ate a Crunchy Taco.");
                }
                catch (Exception ex) { TacoBellMod.Log.Warning("Finishing the taco failed: " + ex.Message); }
            }

            // Restore the whole taco mesh and its resting pose.
            try
            {
                // Runs whether or not the eat was aborted, so a later eat starts from the whole
                // mesh, a visible renderer and the rest pose.
                if (taco != null)
                {
                    taco.sharedMesh = ModelLoader.Get("taco").Mesh;
                    taco.GetComponent<Renderer>().enabled = true;
                    taco.transform.localPosition = restPos;
                    taco.transform.localRotation = restRot;
                }
            }
            catch { }

            s_eating = false;
        }

        /// <summary>Moves and turns the held taco from its resting pose to the centre of the view and back, whatever its distance from the camera.</summary>
        private static void Pose(Transform t, Vector3 restPos, Quaternion restRot, float k)
        {
            // Does nothing without a transform, a parent or a camera; the bite timing and its
            // effects still go ahead.
            if (t == null || t.parent == null) { return; }

            Transform cam = Game.Camera;
            if (cam == null) { return; }

            // The rest point's depth in front of the camera, times 0.7 with a floor of 0.02, sets
            // the target distance, which is centred horizontally and lowered by 35% of that
            // distance. For example, a depth of 0.5 gives dist 0.35 and the camera-space point (0,
            // -0.1225, 0.35), which is converted into the parent's space so it can be lerped
            // against restPos.
            Vector3 rest = t.parent.TransformPoint(restPos);
            float dist = Mathf.Max(cam.InverseTransformPoint(rest).z * 0.7f, 0.02f);
            Vector3 viewPoint = new Vector3(0f, -dist * 0.35f, dist);
            Vector3 mouth = t.parent.InverseTransformPoint(cam.TransformPoint(viewPoint));

            t.localPosition = Vector3.Lerp(restPos, mouth, k);
            // At k = 1 the model is tilted 20 degrees about its local X axis relative to its rest
            // rotation.
            t.localRotation = Quaternion.Slerp(restRot, restRot * Quaternion.Euler(-20f, 0f, 0f), k);
        }
    }

    /// <summary>Registers our item whenever the game's registry starts.</summary>
    [HarmonyPatch(typeof(Registry), "Start")]
    internal static class RegistryStartPatch
    {
        /// <summary>
        /// Runs after every Registry.Start, handing that instance over and registering the item
        /// into it.
        /// </summary>
        private static void Postfix(Registry __instance) => TacoItem.OnRegistryReady(__instance);
    }

    /// <summary>RemoveRuntimeItems() strips our item from the registry; this puts it back right after.</summary>
    [HarmonyPatch(typeof(Registry), "RemoveRuntimeItems")]
    internal static class RegistryRemoveRuntimeItemsPatch
    {
        /// <summary>
        /// If Def was never built, EnsureRegistered tries to build it here before adding it.
        /// </summary>
        private static void Postfix() => TacoItem.EnsureRegistered();
    }
}
