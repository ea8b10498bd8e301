/*
 * Tells each connecting client whether the server counts it as an administrator. On the server,
 * the peer's RPC is matched to its entry in ZNet's private peer list, and that socket's host name
 * is checked against ZNet's private admin list using reflection; the result goes out on a named
 * RPC. Clients register the handler when they connect, store the flag in IsAdmin and raise
 * OnAdminStatusChanged. Shutdown resets the flag to false and raises the callback again.
 */
using System.Reflection;
using HarmonyLib;

namespace JalvaLix.HungerPangs
{
    public static class AdminSync
    {
        /// <summary>
        /// Set only by a client-side push or by shutdown; on the server instance it stays false
        /// because the handler returns early there.
        /// </summary>
        public static bool IsAdmin { get; private set; }
        /// <summary>
        /// Raised after every client update and after shutdown, so subscribers can re-read IsAdmin.
        /// </summary>
        public static System.Action OnAdminStatusChanged;

        private const string RpcAdmin = "HungerPangs_Admin";

        public static void PushTo(ZRpc rpc)
        {
            // Without a ZNet instance there is no peer or admin list to consult, so nothing is
            // sent.
            if (rpc == null || ZNet.instance == null) return;
            try
            {
                bool adminState = SenderIsAdmin(rpc);
                rpc.Invoke(RpcAdmin, new object[] { adminState });
                HungerPangs.Log?.LogInfo($"[HungerPangs] Pushed admin status {adminState} to peer.");
            }
            catch (System.Exception e)
            {
                HungerPangs.Log?.LogWarning($"[HungerPangs] admin push failed: {e.Message}");
            }
        }

        private static void OnServerAdminStatus(ZRpc rpc, bool isAdmin)
        {
            // A host receiving this message ignores it and keeps its own state.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;

            IsAdmin = isAdmin;
            HungerPangs.Log?.LogInfo($"[HungerPangs] Server reports this client admin status: {isAdmin}.");
            OnAdminStatusChanged?.Invoke();
        }

        public static bool IsSenderAdmin(ZRpc rpc) => SenderIsAdmin(rpc);

        /// <summary>
        /// Finds the peer whose m_rpc is this exact RPC object, then asks ZNet's ListContainsId
        /// whether that peer's host name is in m_adminList; any missing member, unknown peer or
        /// exception yields false.
        /// </summary>
        private static bool SenderIsAdmin(ZRpc rpc)
        {
            try
            {
                var net = ZNet.instance;
                _peersField = _peersField ?? typeof(ZNet).GetField("m_peers", BindingFlags.NonPublic | BindingFlags.Instance);
                var peers = _peersField?.GetValue(net) as System.Collections.Generic.List<ZNetPeer>;
                string host = null;
                if (peers != null)
                    foreach (var p in peers)
                        if (p.m_rpc == rpc) { host = p.m_socket?.GetHostName(); break; }
                // An unmatched RPC or an empty host name is treated as non-admin.
                if (string.IsNullOrEmpty(host)) return false;

                _adminListField = _adminListField ?? typeof(ZNet).GetField("m_adminList", BindingFlags.NonPublic | BindingFlags.Instance);
                _listContainsId = _listContainsId ?? typeof(ZNet).GetMethod("ListContainsId", BindingFlags.NonPublic | BindingFlags.Instance);
                var list = _adminListField?.GetValue(net);
                if (list == null || _listContainsId == null) return false;
                return (bool)_listContainsId.Invoke(net, new object[] { list, host });
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Reflection handles are looked up on first use and reused; a null handle makes the lookup
        /// return false.
        /// </summary>
        private static FieldInfo  _peersField;
        private static FieldInfo  _adminListField;
        private static MethodInfo _listContainsId;

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class OnNewConnectionPatch
        {
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (peer == null || peer.m_rpc == null || __instance == null) return;
                // Only clients listen here; the server is the side that sends.
                if (!__instance.IsServer())
                    peer.m_rpc.Register<bool>(RpcAdmin, OnServerAdminStatus);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            private static void Postfix()
            {
                IsAdmin = false;
                OnAdminStatusChanged?.Invoke();
            }
        }
    }
}
