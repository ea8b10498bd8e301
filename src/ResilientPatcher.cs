/*
 * Applies Harmony patches to the assembly one class at a time, so an exception from one patch
 * class is logged and that class skipped while the rest still apply. Each type gets its own class
 * processor, and a single summary line at the end reports the totals.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace JalvaLix.HungerPangs;

// -----------------------------------------------------------------------------
// PATCH HELPERS
// -----------------------------------------------------------------------------
// Applies every [HarmonyPatch] class in the assembly, but never lets one failure
// abort the whole load. When a Valheim update renames/removes a hooked method,
// that method's "[HarmonyPatch]" class throws and is reported as skipped
// instead of taking the mod down.
internal static class ResilientPatcher
{
    internal static void ApplyAll(Harmony harmony, Assembly assembly, ManualLogSource log)
    {
        // A null Harmony instance or assembly makes the whole call a silent no-op, and no summary
        // is logged.
        if (harmony == null || assembly == null) return;

        int ok = 0;
        // The list stays null until the first failure, so a run where every patch applies never
        // allocates it.
        List<string> skipped = null;

        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            try
            {
                var methods = harmony.CreateClassProcessor(type).Patch();
                // Every type in the assembly passes through here, so ones that patch nothing give
                // a null or empty result and count as neither applied nor skipped.
                if (methods != null && methods.Count > 0)
                {
                    ok++;
                    log?.LogDebug($"[HungerPangs] patched {type.Name} ({methods.Count} method(s)).");
                }
            }
            catch (System.Exception e)
            {
                (skipped ??= new List<string>()).Add(type.Name);
                log?.LogWarning($"[HungerPangs] SKIP patch class {type.Name}: {e.Message}");
            }
        }

        if (skipped == null || skipped.Count == 0)
            log?.LogInfo($"[HungerPangs] patches: {ok} applied, 0 skipped.");
        else
            log?.LogWarning($"[HungerPangs] patches: {ok} applied, {skipped.Count} skipped ({string.Join(", ", skipped)}). " +
                            "A skipped patch usually means a Valheim update changed a hooked method; " +
                            "that feature is disabled but the mod is still running.");
    }
}
