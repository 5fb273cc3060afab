/*
 * When RemoteItemAccess.ForceLocal is set, these postfixes make the isLocal getter of control
 * panel storage rows and vein collector panels return true; otherwise the game's own result
 * stands.
 */
namespace ControlPanelPlus;

using HarmonyLib;

[HarmonyPatch(typeof(UIControlPanelStationStorage), "get_isLocal")]
internal static class StationStorageIsLocalPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref bool __result)
    {
        if (RemoteItemAccess.ForceLocal)
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(UIControlPanelVeinCollectorPanel), "get_isLocal")]
internal static class VeinCollectorIsLocalPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref bool __result)
    {
        if (RemoteItemAccess.ForceLocal)
        {
            __result = true;
        }
    }
}
