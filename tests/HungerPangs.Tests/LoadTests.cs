/*
 * Checks what loading leaves behind: the five sections of the settings file, its 29 settings and
 * one default, and the patch count in the load log. Then it runs ResilientPatcher over this
 * assembly, whose two patch classes below include one aimed at a method PatchTarget does not have.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace JalvaLix.HungerPangs.Tests
{
    [Collection("plugin")]
    public class LoadTests : PluginTest
    {
        public LoadTests(PluginFixture fixture) : base(fixture) { }

        [Fact]
        public void J1_Load_WritesTheSettingsFileAndAppliesEveryPatch()
        {
            string[] cfg = File.ReadAllLines(PluginFixture.CfgPath);
            Assert.Equal(new[] { "[General]", "[Health Mead]", "[Poison Resist Mead]", "[Fire Resist Mead]", "[Frost Resist Mead]" },
                cfg.Where(l => l.StartsWith("[")));
            // A setting line is one that is not a comment and holds " = ".
            Assert.Equal(29, cfg.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("03. Auto-Eat Percent = 5", cfg);
            Assert.Contains("[HungerPangs] patches: 13 applied, 0 skipped.", Fixture.LoadLog);
        }

        [Fact]
        public void ResilientPatcher_SkipsAClassWhoseTargetIsMissing_AndAppliesTheRest()
        {
            string log = PluginFixture.Capture(() =>
                ResilientPatcher.ApplyAll(new Harmony("tests.resilient"), typeof(LoadTests).Assembly, new ManualLogSource("test")));

            // PatchTarget has no "Removed", so that class is skipped while the other one is still
            // applied.
            Assert.Contains("SKIP patch class MissingTargetPatch", log);
            Assert.Contains("patches: 1 applied, 1 skipped (MissingTargetPatch)", log);
            // 2 instead of 1 shows that the postfix of PresentTargetPatch ran.
            Assert.Equal(2, new PatchTarget().Value());
        }
    }

    public class PatchTarget
    {
        /// <summary>
        /// Kept out of line, so callers reach the patched body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Value() => 1;
    }

    [HarmonyPatch(typeof(PatchTarget), nameof(PatchTarget.Value))]
    internal static class PresentTargetPatch
    {
        private static void Postfix(ref int __result) => __result = 2;
    }

    [HarmonyPatch(typeof(PatchTarget), "Removed")]
    internal static class MissingTargetPatch
    {
        private static void Postfix() { }
    }
}
