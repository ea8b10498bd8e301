/*
 * Holds nine on/off settings and switches them between the player's own values and values pushed
 * by a server. ApplyServer snapshots the local values before its first overwrite. ResetToLocal
 * writes that snapshot back and discards it, so the next ApplyServer takes a fresh one. The Value
 * properties always read the live entries, whichever source last wrote them. NewLock collects
 * settings-UI attribute handles that RefreshLockState makes read-only for non-admin clients once
 * server values are live.
 */
using BepInEx.Configuration;

namespace JalvaLix.HungerPangs;

internal static class ServerConfig
{
    /// <summary>
    /// These entries must be assigned before any method or Value property here runs, since every
    /// one dereferences them without a null check.
    /// </summary>
    public static ConfigEntry<bool> ModStatus;
    public static ConfigEntry<bool> AutoEat;
    public static ConfigEntry<bool> PauseNearWorkbench;
    public static ConfigEntry<bool> PauseOnBoat;
    public static ConfigEntry<bool> KeepFoodOnDeath;

    public static ConfigEntry<bool> AutoMead;
    public static ConfigEntry<bool> AutoPoisonMead;
    public static ConfigEntry<bool> AutoFireMead;
    public static ConfigEntry<bool> AutoFrostMead;

    /// <summary>
    /// _usingServer means server values are live, and _haveBackup means the _b fields hold the
    /// player's own values awaiting restore.
    /// </summary>
    private static bool _usingServer;
    private static bool _haveBackup;
    private static bool _bModStatus, _bAutoEat, _bPauseNearWorkbench, _bPauseOnBoat, _bKeepFoodOnDeath;
    private static bool _bAutoMead, _bAutoPoisonMead, _bAutoFireMead, _bAutoFrostMead;

    // Create a per-entry ConfigurationManagerAttributes handle and remember it
    // so the lock can be toggled at runtime.
    public static ConfigurationManagerAttributes NewLock()
    {
        var attr = new ConfigurationManagerAttributes();
        _lockable.Add(attr);
        return attr;
    }
    /// <summary>
    /// Handles are only ever added, never removed. Calling NewLock twice for one entry just
    /// registers a second handle that is toggled along with the first.
    /// </summary>
    private static readonly System.Collections.Generic.List<ConfigurationManagerAttributes> _lockable = new();

    public static bool UsingServerConfig => _usingServer;
    public static bool   ModStatusValue          => ModStatus.Value;
    public static bool   AutoEatValue            => AutoEat.Value;
    public static bool   PauseNearWorkbenchValue => PauseNearWorkbench.Value;
    public static bool   PauseOnBoatValue        => PauseOnBoat.Value;
    public static bool   KeepFoodOnDeathValue    => KeepFoodOnDeath.Value;

    public static bool AutoMeadValue       => AutoMead.Value;
    public static bool AutoPoisonMeadValue => AutoPoisonMead.Value;
    public static bool AutoFireMeadValue   => AutoFireMead.Value;
    public static bool AutoFrostMeadValue  => AutoFrostMead.Value;

    // Adopt the authoritative server-synced settings. The local values are
    // backed up only once, so a second sync just updates the live values.
    // ConfigSync.Suppressing keeps these changes from being sent back out.
    public static void ApplyServer(bool modStatus, bool autoEat, bool pauseNearWorkbench,
        bool pauseOnBoat, bool keepFoodOnDeath, bool autoMead, bool autoPoisonMead,
        bool autoFireMead, bool autoFrostMead)
    {
        // For example, the player has AutoEat true and the server pushes false, so the backup
        // records true. A second push with true skips this block, so a later restore still returns
        // the player's true rather than the first pushed value.
        if (!_haveBackup)
        {
            _bModStatus         = ModStatus.Value;
            _bAutoEat           = AutoEat.Value;
            _bPauseNearWorkbench = PauseNearWorkbench.Value;
            _bPauseOnBoat       = PauseOnBoat.Value;
            _bKeepFoodOnDeath   = KeepFoodOnDeath.Value;
            _bAutoMead          = AutoMead.Value;
            _bAutoPoisonMead    = AutoPoisonMead.Value;
            _bAutoFireMead      = AutoFireMead.Value;
            _bAutoFrostMead     = AutoFrostMead.Value;
            _haveBackup = true;
        }

        ConfigSync.Suppressing = true;
        try
        {
            ModStatus.Value          = modStatus;
            AutoEat.Value            = autoEat;
            PauseNearWorkbench.Value = pauseNearWorkbench;
            PauseOnBoat.Value        = pauseOnBoat;
            KeepFoodOnDeath.Value    = keepFoodOnDeath;
            AutoMead.Value           = autoMead;
            AutoPoisonMead.Value     = autoPoisonMead;
            AutoFireMead.Value       = autoFireMead;
            AutoFrostMead.Value      = autoFrostMead;
        }
        finally { ConfigSync.Suppressing = false; }
        _usingServer = true;
    }

    public static void ResetToLocal()
    {
        // With no backup nothing is written, so calling this when no server sync happened only
        // clears the server flag.
        if (_haveBackup)
        {
            ConfigSync.Suppressing = true;
            try
            {
                ModStatus.Value          = _bModStatus;
                AutoEat.Value            = _bAutoEat;
                PauseNearWorkbench.Value = _bPauseNearWorkbench;
                PauseOnBoat.Value        = _bPauseOnBoat;
                KeepFoodOnDeath.Value    = _bKeepFoodOnDeath;
                AutoMead.Value           = _bAutoMead;
                AutoPoisonMead.Value     = _bAutoPoisonMead;
                AutoFireMead.Value       = _bAutoFireMead;
                AutoFrostMead.Value      = _bAutoFrostMead;
            }
            finally { ConfigSync.Suppressing = false; }
            _haveBackup = false;
        }
        _usingServer = false;
    }

    // Applies a bundle of per-player settings to the local config. This is a
    // plain apply without suppression.
    public static void ApplyLocalFromBundle(bool modStatus, bool autoEat, bool pauseNearWorkbench,
        bool pauseOnBoat, bool keepFoodOnDeath, bool autoMead, bool autoPoisonMead,
        bool autoFireMead, bool autoFrostMead)
    {
        // This leaves the backup and the server flag untouched. While server values are live,
        // ResetToLocal will later overwrite whatever is written here with the snapshot.
        ModStatus.Value          = modStatus;
        AutoEat.Value            = autoEat;
        PauseNearWorkbench.Value = pauseNearWorkbench;
        PauseOnBoat.Value        = pauseOnBoat;
        KeepFoodOnDeath.Value    = keepFoodOnDeath;
        AutoMead.Value           = autoMead;
        AutoPoisonMead.Value     = autoPoisonMead;
        AutoFireMead.Value       = autoFireMead;
        AutoFrostMead.Value      = autoFrostMead;
    }

    // Lock or unlock every registered settings entry.
    public static void SetUiLocked(bool locked)
    {
        // Only handles collected by NewLock are affected; settings whose attributes were never
        // registered stay editable.
        for (int i = 0; i < _lockable.Count; i++)
            _lockable[i].ReadOnly = locked;
    }

    // Recompute locked-vs-editable from the live connection state.
    public static void RefreshLockState()
    {
        ZNet zNet = ZNet.instance;
        // For example, a non-admin client whose settings came from the server gets locked true.
        // The same client after ResetToLocal, the hosting side where IsServer is true, or any call
        // with no ZNet instance gets false.
        bool locked = zNet != null && !zNet.IsServer()
                      && _usingServer && !AdminSync.IsAdmin;   // admins & the host stay editable
        SetUiLocked(locked);
    }
}
