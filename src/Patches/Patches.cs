/*
 * Harmony patches connect the game's player, tombstone and minimap code to the grave tracker.
 * Setting the local player resets the session caches and attaches one GraveDirectionVFX component.
 * A tombstone's Setup registers its ZDOID, position and network time. The owning peer's despawn
 * update removes the record once the grave's container is empty and not in use. New death pins are
 * linked, and pin colors are reapplied after each UpdatePins. Every hook except SetLocalPlayer
 * returns early while ModEnabled is off, and the minimap hooks also need ShowMinimapPins.
 */
using HarmonyLib;
using UnityEngine;

namespace FindTomb.Patches
{
    [HarmonyPatch(typeof(Player))]
    internal static class PlayerPatches
    {
        [HarmonyPatch(nameof(Player.SetLocalPlayer))]
        [HarmonyPostfix]
        private static void SetLocalPlayer_Postfix(Player __instance)
        {
            // Both resets run on every SetLocalPlayer call, before the component check, so they
            // happen even when the player already has the component.
            GraveDirectionVFX.ResetPrefabCache();
            MinimapPinReconciler.ResetForNewSession();

            // The check keeps a repeated SetLocalPlayer on the same object from adding a second
            // component.
            if (__instance.GetComponent<GraveDirectionVFX>() == null)
            {
                __instance.gameObject.AddComponent<GraveDirectionVFX>();
            }
        }
    }

    [HarmonyPatch(typeof(TombStone))]
    internal static class TombStonePatches
    {
        [HarmonyPatch(nameof(TombStone.Setup))]
        [HarmonyPostfix]
        private static void Setup_Postfix(TombStone __instance, long ownerUID)
        {
            if (!Plugin.ModEnabled.Value)
            {
                return;
            }

            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            ZDOID zdoId = nview.GetZDO().m_uid;
            // Without a ZNet instance the death time is stored as 0 ticks.
            long deathTime = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

            // RegisterDeath first drops any record with the same ZDOID, so a repeated Setup for
            // one grave replaces its entry rather than adding another.
            TombTrackerManager.RegisterDeath(zdoId, __instance.transform.position, deathTime);
            Plugin.Log.LogMessage($"[FindTomb] Grave registered: {zdoId} at {__instance.transform.position}");
        }

        [HarmonyPatch(nameof(TombStone.UpdateDespawn))]
        [HarmonyPrefix]
        private static void UpdateDespawn_Prefix(TombStone __instance)
        {
            if (!Plugin.ModEnabled.Value)
            {
                return;
            }

            // Peers that don't own the grave's ZDO return here, so only the owner's update can
            // remove the record.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return;
            }

            if (__instance.m_container == null)
            {
                return;
            }

            // A grave that is open or still holds any item keeps its record.
            if (__instance.m_container.IsInUse() ||
                __instance.m_container.GetInventory().NrOfItems() > 0)
            {
                return;
            }

            ZDOID zdoId = __instance.m_nview.GetZDO().m_uid;
            // Nothing is logged when no record matches, so later updates for the same grave stay
            // silent.
            if (TombTrackerManager.RemoveByZdoId(zdoId))
            {
                Plugin.Log.LogMessage($"[FindTomb] Grave emptied and removed: {zdoId}");
            }
        }
    }

    [HarmonyPatch(typeof(Minimap))]
    internal static class MinimapPatches
    {
        [HarmonyPatch(nameof(Minimap.AddPin))]
        [HarmonyPostfix]
        private static void AddPin_Postfix(Vector3 pos, Minimap.PinType type, Minimap.PinData __result)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.ShowMinimapPins.Value)
            {
                return;
            }

            if (type != Minimap.PinType.Death)
            {
                return;
            }

            // __result is the pin that AddPin just created.
            MinimapPinReconciler.TryLinkFromAddPin(pos, __result);
        }

        [HarmonyPatch(nameof(Minimap.UpdatePins))]
        [HarmonyPostfix]
        private static void UpdatePins_Postfix()
        {
            if (!Plugin.ModEnabled.Value || !Plugin.ShowMinimapPins.Value)
            {
                return;
            }

            MinimapPinReconciler.ApplyTierColors();
        }
    }
}
