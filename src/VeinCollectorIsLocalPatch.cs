/*
 * While RemoteItemAccess.ForceLocal is set, makes the vein collector panel report itself as local;
 * otherwise leaves the result unchanged.
 */
using HarmonyLib;

namespace ControlPanelPlus;

[HarmonyPatch(typeof(UIControlPanelVeinCollectorPanel), "get_isLocal")]
internal static class VeinCollectorIsLocalPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref bool __result)
    {
        if (RemoteItemAccess.ForceLocal)
            __result = true;
    }
}
