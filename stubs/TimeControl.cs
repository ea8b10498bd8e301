/*
 * Stand-in for the TimeControl plugin, which the plugin scales food timers with when it is loaded:
 * a plugin class under TimeControl's GUID, and its effective day-length multiplier (1 unless the
 * host sets it). The host loads it beside the plugin only when asked.
 */
using BepInEx;

namespace TimeControl
{
    [BepInPlugin("jalvalix.time_control", "TimeControl", "1.0.0")]
    public class TimeControlPlugin : BaseUnityPlugin
    {
    }

    public static class TimeControlConfig
    {
        public static float EffectiveMultiplier { get; set; } = 1f;
    }
}
