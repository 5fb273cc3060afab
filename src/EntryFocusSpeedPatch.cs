using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ControlPanelPlus
{
    // Gives the entry-content fade-out/fade-in animation a faster playback rate, matching its own code path
    // (multiplying Time.deltaTime by a constant) — no change to timing logic or end state. Speed-up only.
    [HarmonyPatch(typeof(UIControlPanelObjectEntry), "_OnUpdate")]
    internal static class EntryFocusSpeedPatch
    {
        /// <summary>
        /// A factor of 5 makes a 0.5 s fade take 0.1 s.
        /// </summary>
        private const float SpeedUp = 5f;

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction ci = codes[i];
                // Only the first Time.deltaTime call is scaled, by placing a multiply right after
                // it; later calls keep their normal rate.
                if (ci.opcode != OpCodes.Call) continue;
                if (!(ci.operand is System.Reflection.MethodInfo mi)) continue;
                if (mi.DeclaringType != typeof(UnityEngine.Time) || mi.Name != "get_deltaTime") continue;

                codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldc_R4, SpeedUp));
                codes.Insert(i + 2, new CodeInstruction(OpCodes.Mul));
                return codes;
            }
            CppLog.Warn("focus animation speed patch: Time.deltaTime call not found, using vanilla duration");
            // When no match is found the method body is left unchanged, so a different game build
            // only loses the speed-up.
            return instructions;
        }
    }
}
