/*
 * Runs a version handshake over a custom RPC on each new connection: both sides register a handler
 * and send their own version string. The server records every connection that sends the exact same
 * version. Its RPC_PeerInfo prefix sends an error and blocks the game's handler for any connection
 * not recorded, and connections that pass trigger OnPeerValidated. The client records whether the
 * server replied and with what, which the connect-error screen uses to replace its message. ZNet
 * shutdown clears the recorded connections and the client flags.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JalvaLix.HungerPangs;

/// <summary>
/// Mandatory same-version handshake. The server refuses RPC_PeerInfo from any
/// peer that has not presented a matching version, and the client remembers a
/// mismatch so the connect error can explain it.
/// </summary>
public static class VersionGate
{
    private const string RpcVersion = "HungerPangs_Version";

    /// <summary>
    /// Client side only: it is reset per connection and set by the server's reply, and the
    /// RPC_PeerInfo prefix reads it to decide ConnectedToVanillaServer.
    /// </summary>
    static bool _serverSentVersion;

    // True once a client reaches RPC_PeerInfo on a server that never answered
    // the version handshake (i.e. it does not run HungerPangs). Cleared when
    // the server sends its version.
    public static bool ConnectedToVanillaServer;

    // Set when the server reports a different version, so the connect error
    // message can be rewritten after vanilla has built it.
    public static bool VersionMismatch;
    public static string ExpectedServerVersion;

    // Fires on the dedicated server once a client has presented the matching
    // version and been let through RPC_PeerInfo. ConfigSync/AdminSync hook
    // this to push the authoritative settings and admin status to that peer.
    public static Action<ZRpc> OnPeerValidated;

    /// <summary>
    /// Keyed by the connection's ZRpc object, so validation holds for that connection only. Ended
    /// connections are dropped when the next one arrives, and the set is emptied on ZNet shutdown.
    /// </summary>
    private static readonly HashSet<ZRpc> _validatedPeers = new();

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class OnNewConnectionPatch
    {
        static void Postfix(ZNetPeer peer, ZNet __instance)
        {
            if (peer == null || peer.m_rpc == null || __instance == null)
                return;

            if (__instance.IsServer())
            {
                // Connections that have ended since the last one leave the validated set.
                _validatedPeers.RemoveWhere(r => !r.IsConnected());
                // The server also sends its own version so the client can detect and report a
                // mismatch, even though the kick itself happens on the server.
                peer.m_rpc.Register<string>(RpcVersion, OnServerReceiveClientVersion);
                peer.m_rpc.Invoke(RpcVersion, new object[] { HungerPangs.PluginVersion });
            }
            else
            {
                // Clears the previous connection's results so a stale mismatch cannot rewrite the
                // error shown for this one.
                _serverSentVersion = false;
                VersionMismatch = false;
                ExpectedServerVersion = null;
                peer.m_rpc.Register<string>(RpcVersion, OnClientReceiveServerVersion);
                peer.m_rpc.Invoke(RpcVersion, new object[] { HungerPangs.PluginVersion });
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class RpcPeerInfoPatch
    {
        static bool Prefix(ZRpc rpc, ZNet __instance)
        {
            if (rpc == null || __instance == null)
                return true;

            if (__instance.IsServer())
            {
                // For example, a client without the add-on never sends the version RPC, so its
                // ZRpc is never added. A client sending another version is logged but not added
                // either. Both get the error here, and returning false skips the game's own
                // peer-info handling.
                if (!_validatedPeers.Contains(rpc))
                {
                    HungerPangs.Log?.LogWarning("[HungerPangs] Kicking peer without a matching HungerPangs version.");
                    rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                    return false;
                }
                return true;
            }

            // If no version reply has been handled by the time peer info arrives, the server is
            // treated as not running the add-on.
            ConnectedToVanillaServer = !_serverSentVersion;

            return true;
        }

        /// <summary>
        /// A Harmony postfix runs even when the prefix blocked the original, which is why the
        /// validated check is repeated before pushing settings.
        /// </summary>
        static void Postfix(ZRpc rpc, ZNet __instance)
        {
            if (rpc == null || __instance == null || !__instance.IsServer())
                return;
            if (!_validatedPeers.Contains(rpc))
                return;

            HungerPangs.Log?.LogInfo("[HungerPangs] Peer validated; pushing config + admin status.");
            OnPeerValidated?.Invoke(rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    static class ShutdownPatch
    {
        static void Postfix()
        {
            _validatedPeers.Clear();
            _serverSentVersion = false;
            ConnectedToVanillaServer = false;
        }
    }

    static void OnServerReceiveClientVersion(ZRpc rpc, string clientVersion)
    {
        // Ordinal comparison needs an exact match, so "1.4" or "1.4.0 " fails. A mismatch is only
        // logged here; the refusal happens in the RPC_PeerInfo prefix.
        if (string.Equals(clientVersion, HungerPangs.PluginVersion, StringComparison.Ordinal))
        {
            _validatedPeers.Add(rpc);
            HungerPangs.Log?.LogInfo($"[HungerPangs] Client presented matching version {clientVersion}.");
        }
        else
        {
            HungerPangs.Log?.LogWarning($"[HungerPangs] Client version '{clientVersion}' != server '{HungerPangs.PluginVersion}'; will be disconnected at handshake.");
        }
    }

    static void OnClientReceiveServerVersion(ZRpc rpc, string serverVersion)
    {
        _serverSentVersion = true;
        ConnectedToVanillaServer = false;

        if (!string.Equals(serverVersion, HungerPangs.PluginVersion, StringComparison.Ordinal))
        {
            VersionMismatch = true;
            ExpectedServerVersion = serverVersion;
            HungerPangs.Log?.LogWarning($"[HungerPangs] Server runs version '{serverVersion}' but this client is '{HungerPangs.PluginVersion}'; expect a version-mismatch disconnect.");
        }
        else
        {
            VersionMismatch = false;
            ExpectedServerVersion = null;
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError",
        new Type[] { typeof(ZNet.ConnectionStatus) })]
    static class ShowConnectErrorPatch
    {
        static void Postfix(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
        {
            if (!VersionGate.VersionMismatch)
                return;

            try
            {
                // A None override means no specific status was passed, so the current connection
                // status is read instead.
                ZNet.ConnectionStatus s = statusOverride != ZNet.ConnectionStatus.None
                    ? statusOverride
                    : ZNet.GetConnectionStatus();
                if (s != ZNet.ConnectionStatus.ErrorVersion)
                    return;

                // The error label is reached by field and property name through Traverse rather
                // than typed access; a null label leaves the game's message as it is.
                object label = Traverse.Create(__instance).Field("m_connectionFailedError").GetValue();
                if (label == null) return;

                // Falls back to generic wording when the server's reply carried an empty version
                // string.
                string serverVer = string.IsNullOrEmpty(VersionGate.ExpectedServerVersion)
                    ? "a different version"
                    : VersionGate.ExpectedServerVersion;

                string msg = $"Hunger Pangs: version mismatch.\n" +
                             $"This server requires {serverVer} — you have {HungerPangs.PluginVersion}.\n" +
                             $"Update the mod to match the server.";
                Traverse.Create(label).Property("text").SetValue(msg);
            }
            catch
            {
                // Overlay is cosmetic; never let it destabilise the connect flow.
            }
        }
    }
}
