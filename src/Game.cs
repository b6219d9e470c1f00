using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace VelreLix;

/// <summary>What the mod asks of the game itself: notifications and the player camera.</summary>
internal static class Game
{
    public static void Notify(string title, string text, float seconds)
    {
        if (!Singleton<NotificationsManager>.InstanceExists) return;
        var icon = TacoItem.Def != null ? TacoItem.Def.Icon : null;
        Singleton<NotificationsManager>.Instance.SendNotification(title, text, icon, seconds);
    }

    /// <summary>The player camera's transform, or null while there is none.</summary>
    public static Transform Camera => UnityEngine.Camera.main is var c && c != null ? c.transform : null;
}
