/*
 * Keeps nine boolean mod settings identical between the server and its clients. The server packs
 * them in a fixed order into a ZPackage and sends them to a peer through PushTo, and to every peer
 * whenever a setting changes. Clients read the package and apply it through
 * ServerConfig.ApplyServer. A client that IsAdmin marks as admin sends its whole bundle on a
 * second RPC. The server checks that sender again, applies the bundle locally with Suppressing
 * set, and then broadcasts once. Shutdown forgets the server connection and restores the local
 * values.
 */
using BepInEx.Configuration;
using System.Reflection;
using HarmonyLib;

namespace JalvaLix.HungerPangs
{
    public static class ConfigSync
    {
        public static void PushTo(ZRpc rpc)
        {
            try
            {
                // A new bundle is built from the current values at each call.
                rpc.Invoke(RpcConfig, new object[] { WriteBundle() });
                HungerPangs.Log?.LogInfo($"[HungerPangs] Pushed server config to peer (ModStatus={ServerConfig.ModStatus.Value}, " +
                                          $"AutoEat={ServerConfig.AutoEat.Value}, AutoMead={ServerConfig.AutoMead.Value}).");
            }
            catch (System.Exception e) { HungerPangs.Log?.LogWarning($"[HungerPangs] config push failed: {e.Message}"); }
        }

        public static void HookConfigWatch(ConfigFile cfg)
        {
            if (cfg == null) return;
            cfg.SettingChanged += OnConfigChanged;
        }

        private static void OnConfigChanged(object sender, SettingChangedEventArgs args)
        {
            // True only while OnAdminConfig applies a received bundle, so changes made during that
            // apply trigger neither a broadcast nor a send back to the server.
            if (Suppressing) return;
            var net = ZNet.instance;
            // Offline there is nobody to sync with; only the lock state is updated.
            if (net == null) { ServerConfig.RefreshLockState(); return; }
            // The server broadcasts the change. An admin client forwards all nine values, not just
            // the changed entry. Other clients only refresh their lock state.
            if (net.IsServer()) BroadcastConfig();
            else if (_serverRpc != null && AdminSync.IsAdmin)
            {
                try { _serverRpc.Invoke(RpcAdminConfig, new object[] { WriteBundle() }); }
                catch (System.Exception) { }
            }
            ServerConfig.RefreshLockState();
        }

        private static void OnAdminConfig(ZRpc rpc, ZPackage z)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || z == null) return;
            // The admin flag a client holds is not trusted; the sender is checked against the
            // server's own admin list.
            if (!AdminSync.IsSenderAdmin(rpc)) return;
            Suppressing = true;
            try   { ApplyBundleToLocal(z); }
            finally { Suppressing = false; }
            // The broadcast goes to every peer, including the admin who sent the change.
            BroadcastConfig();
        }

        private static void BroadcastConfig()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            var peers = Peers(net);
            if (peers == null) return;
            foreach (var p in peers)
            {
                if (p?.m_rpc == null) continue;
                // Each peer gets its own freshly written package. A failed send to one peer does
                // not stop the loop.
                try { p.m_rpc.Invoke(RpcConfig, new object[] { WriteBundle() }); }
                catch (System.Exception) { }
            }
        }

        private static System.Collections.Generic.List<ZNetPeer> Peers(ZNet net)
        {
            try
            {
                // This cache is separate from the one in AdminSync, so each class looks the field
                // up once.
                _peersField = _peersField ?? typeof(ZNet).GetField("m_peers", BindingFlags.NonPublic | BindingFlags.Instance);
                return _peersField?.GetValue(net) as System.Collections.Generic.List<ZNetPeer>;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// The write order is the wire format. OnServerConfig and ApplyBundleToLocal read in this
        /// same order, so adding or moving a setting means changing all three.
        /// </summary>
        private static ZPackage WriteBundle()
        {
            var z = new ZPackage();
            z.Write(ServerConfig.ModStatus.Value);
            z.Write(ServerConfig.AutoEat.Value);
            z.Write(ServerConfig.PauseNearWorkbench.Value);
            z.Write(ServerConfig.PauseOnBoat.Value);
            z.Write(ServerConfig.KeepFoodOnDeath.Value);
            z.Write(ServerConfig.AutoMead.Value);
            z.Write(ServerConfig.AutoPoisonMead.Value);
            z.Write(ServerConfig.AutoFireMead.Value);
            z.Write(ServerConfig.AutoFrostMead.Value);
            return z;
        }

        private static void OnServerConfig(ZRpc rpc, ZPackage z)
        {
            if (z == null) return;
            // The host is already the source of these values.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                HungerPangs.Log?.LogInfo("[HungerPangs] Ignoring server config push (this instance is the server/host).");
                return;
            }
            // Rewinds to the start so the nine reads line up with the nine writes.
            z.SetPos(0);
            bool modStatus        = z.ReadBool();
            bool autoEat          = z.ReadBool();
            bool pauseWorkbench   = z.ReadBool();
            bool pauseOnBoat      = z.ReadBool();
            bool keepFood         = z.ReadBool();
            bool autoMead         = z.ReadBool();
            bool autoPoisonMead   = z.ReadBool();
            bool autoFireMead     = z.ReadBool();
            bool autoFrostMead    = z.ReadBool();
            ServerConfig.ApplyServer(modStatus, autoEat, pauseWorkbench, pauseOnBoat, keepFood, autoMead,
                                      autoPoisonMead, autoFireMead, autoFrostMead);
            // Refreshing the lock state after applying lets the client's settings reflect the
            // server values.
            ServerConfig.RefreshLockState();
            HungerPangs.Log?.LogInfo($"[HungerPangs] Adopted server config: ModStatus={modStatus}, AutoEat={autoEat}, " +
                                     $"PauseNearWorkbench={pauseWorkbench}, PauseOnBoat={pauseOnBoat}, KeepFoodOnDeath={keepFood}, " +
                                     $"AutoMead={autoMead}, AutoPoisonMead={autoPoisonMead}, AutoFireMead={autoFireMead}, AutoFrostMead={autoFrostMead}. " +
                                     $"ConfigEntry now reads ModStatus={ServerConfig.ModStatus.Value}, AutoEat={ServerConfig.AutoEat.Value}.");
        }

        private static void ApplyBundleToLocal(ZPackage z)
        {
            // Same layout as WriteBundle, but the values are applied as the host's own local
            // settings.
            z.SetPos(0);
            bool modStatus      = z.ReadBool();
            bool autoEat        = z.ReadBool();
            bool pauseWorkbench = z.ReadBool();
            bool pauseOnBoat    = z.ReadBool();
            bool keepFood       = z.ReadBool();
            bool autoMead       = z.ReadBool();
            bool autoPoisonMead = z.ReadBool();
            bool autoFireMead   = z.ReadBool();
            bool autoFrostMead  = z.ReadBool();
            ServerConfig.ApplyLocalFromBundle(modStatus, autoEat, pauseWorkbench, pauseOnBoat, keepFood, autoMead,
                                               autoPoisonMead, autoFireMead, autoFrostMead);
        }

        private const string RpcConfig      = "HungerPangs_Config";
        private const string RpcAdminConfig = "HungerPangs_AdminConfig";
        /// <summary>
        /// The connection to the server. It is set only on clients when they connect and cleared on
        /// shutdown; null means admin edits are not forwarded.
        /// </summary>
        private static ZRpc _serverRpc;
        internal static bool Suppressing;
        private static FieldInfo _peersField;

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class OnNewConnectionPatch
        {
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (peer == null || peer.m_rpc == null || __instance == null) return;
                // The server accepts admin edits from each peer. A client remembers its server
                // connection and listens for config pushes.
                if (__instance.IsServer())
                    peer.m_rpc.Register<ZPackage>(RpcAdminConfig, OnAdminConfig);
                else
                {
                    _serverRpc = peer.m_rpc;
                    peer.m_rpc.Register<ZPackage>(RpcConfig, OnServerConfig);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            private static void Postfix()
            {
                _serverRpc = null;
                // Restores the values the player had before server values were adopted, then
                // recalculates the lock state.
                ServerConfig.ResetToLocal();
                ServerConfig.RefreshLockState();
            }
        }
    }
}
