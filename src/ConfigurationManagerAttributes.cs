/*
 * Declares the attribute class carrying a read-only flag for a setting shown in the configuration
 * manager.
 */
namespace JalvaLix.HungerPangs
{
    /// <summary>
    /// Duplicated declaration so the mod can attach BepInEx.ConfigurationManager
    /// metadata to a setting WITHOUT taking a compile-time dependency on
    /// ConfigurationManager.dll. The ConfigurationManager reads this attribute by
    /// type name (`ConfigurationManagerAttributes`) via reflection at GUI render,
    /// so any class of this exact shape works.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Starts as false, so the setting is editable unless code sets this to true.
        /// </summary>
        public bool? ReadOnly = false;
    }
}
