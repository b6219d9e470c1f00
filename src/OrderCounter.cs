using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Interaction;
using UnityEngine;
using UnityEngine.Events;

namespace VelreLix;

/// <summary>Turns a register into an order counter: an interactable that orders a Crunchy Taco.</summary>
internal static class OrderCounter
{
    private static int s_layer = -1;

    public static void Attach(Transform root, Vector3 at)
    {
        try
        {
            // Looked up once per run and then cached across scenes; when no interactable exists at
            // that moment the layer stays 0 for good.
            if (s_layer < 0)
            {
                // interactables live on a layer of their own; borrow it from any one we can find
                var any = UnityEngine.Object.FindObjectOfType<InteractableObject>();
                s_layer = any != null ? any.gameObject.layer : 0;
            }
            var go = new GameObject("TB_OrderCounter");
            go.transform.SetParent(root, false);
            go.transform.position = at;
            go.layer = s_layer;
            // A small box at the register spot gives the interaction raycast something to hit.
            go.AddComponent<BoxCollider>().size = new Vector3(0.75f, 0.6f, 0.75f);
            var io = go.AddComponent<InteractableObject>();
            // The price is read when the counter is built, so a price change shows only on
            // counters made later.
            io.SetMessage($"Order a Crunchy Taco (${TacoBellMod.Cfg.TacoPrice.Value})");
            io.MaxInteractionRange = 3f;
            // The managed handler goes through a delegate conversion before the Il2Cpp UnityEvent
            // will accept it.
            io.onInteractStart.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)TacoItem.Order));
        }
        catch (Exception ex) { TacoBellMod.Log.Warning("Making a register an order counter failed: " + ex.Message); }
    }
}
