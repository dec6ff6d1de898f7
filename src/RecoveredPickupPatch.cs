/*
 * After a grab is announced over the network, a validated grab reports the grabbed object and the
 * grabbing client's id to recovery.
 */
using HarmonyLib;
using Unity.Netcode;
using GameNetcodeStuff;


namespace LostAndFound
{
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
    static class RecoveredPickupPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerControllerB __instance, bool grabValidated, NetworkObjectReference grabbedObject)
        {
            // Rejected grabs report nothing.
            if (grabValidated)
                Plugin.Instance.Recovery.Recovered(grabbedObject, __instance.actualClientId);
        }
    }
}
