/*
 * Checks the plugin's version gate, settings sync and admin sync over loopback sockets. On the
 * server side, Server starts the plugin's ZNet on a free port and Bare.Client opens raw
 * connections to it. On the client side, Join connects the plugin's ZNet to a TcpListener and
 * wraps the accepted socket as a bare server. Bare records every config package, admin flag and
 * error code it receives. Bundle builds a nine-bool settings package, and AutoEatIn reads one
 * value back. Until and Settle must be given the bare ZRpcs, because only Pump updates them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Configuration;
using Xunit;

namespace JalvaLix.HungerPangs.Tests
{
    /// <summary>
    /// Each test plays one side of a connection with the loaded plugin, over loopback; the other
    /// side is a bare ZRpc, since the plugin's state is per process.
    /// </summary>
    [Collection("plugin")]
    public class SyncTests : PluginTest
    {
        public SyncTests(PluginFixture fixture) : base(fixture) { }

        /// <summary>
        /// Admin and Error stay null until a message arrives, so a test can tell "never sent" from
        /// false or zero. Configs keeps one entry per package received.
        /// </summary>
        private sealed class Bare
        {
            public readonly ZRpc Rpc;
            public readonly List<ZPackage> Configs = new List<ZPackage>();
            public bool? Admin;
            public int? Error;

            public Bare(ZSocket socket)
            {
                Rpc = new ZRpc(socket);
                Rpc.Register<ZPackage>("HungerPangs_Config", (rpc, z) => Configs.Add(z));
                Rpc.Register<bool>("HungerPangs_Admin", (rpc, admin) => Admin = admin);
                Rpc.Register<int>("Error", (rpc, error) => Error = error);
            }

            // A client presents its version, or none, then its peer info.
            public static Bare Client(ZNet server, string id, string version)
            {
                // The id is the identity matched against adminlist.txt in J18, where "admin-id" is
                // reported as admin.
                var bare = new Bare(ZSocket.Connect("localhost", server.GetPort(), id));
                // Passing null skips the version message, which models a client without the
                // plugin. The version, when present, goes out before PeerInfo.
                if (version != null) bare.Rpc.Invoke("HungerPangs_Version", version);
                bare.Rpc.Invoke("PeerInfo", new ZPackage());
                return bare;
            }
        }

        private ZNet Server()
        {
            ZNet server = Spawn<ZNet>("ZNet");
            // Port 0 lets the operating system choose a free port, which Bare.Client reads back
            // through GetPort.
            server.StartServer(0);
            return server;
        }

        // The plugin's client joined to a bare server.
        private (ZNet client, Bare server) Join(TcpListener listener)
        {
            ZNet client = Spawn<ZNet>("ZNet");
            // The plugin's client starts connecting before the listener accepts, so the accept
            // completes with that connection.
            client.Connect("localhost", ((IPEndPoint)listener.LocalEndpoint).Port, "me");
            return (client, new Bare(ZSocket.Accept(listener)));
        }

        private static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Position 1 carries Auto-Eat, as AutoEatIn reads it, and position 4 is what J16 expects
        /// to set Keep Food On Death. The other seven values are always true.
        /// </summary>
        private static ZPackage Bundle(bool autoEat, bool keepFoodOnDeath)
        {
            var z = new ZPackage();
            foreach (bool value in new[] { true, autoEat, true, true, keepFoodOnDeath, true, true, true, true })
                z.Write(value);
            return z;
        }

        private static bool AutoEatIn(ZPackage bundle)
        {
            // The package is rewound because it may already have been read, for example by the
            // plugin's handler.
            bundle.SetPos(0);
            bundle.ReadBool();
            return bundle.ReadBool();
        }

        /// <summary>
        /// Single throws unless the entry has exactly one ConfigurationManagerAttributes tag.
        /// ReadOnly is a nullable bool, so null counts as unlocked.
        /// </summary>
        private static bool Locked(ConfigEntry<bool> entry)
            => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly == true;

        [Fact]
        public void J14_Server_LetsTheMatchingVersionThrough_AndRefusesAnyOther()
        {
            ZNet server = Server();
            Bare match = Bare.Client(server, "p1", "1.4.0"), other = Bare.Client(server, "p2", "1.3.9"), none = Bare.Client(server, "p3", null);

            // The wait covers all three clients at once. Settle then allows time for late traffic,
            // such as an error or config package reaching the matching client afterwards.
            Assert.True(Until(() => match.Configs.Count == 1 && match.Admin == false && other.Error != null && none.Error != null,
                match.Rpc, other.Rpc, none.Rpc));
            Settle(match.Rpc, other.Rpc, none.Rpc);
            Assert.Null(match.Error);
            // Error code 3 is expected both for the wrong version and for no version at all.
            Assert.Equal(3, other.Error);
            Assert.Equal(3, none.Error);
            Assert.Empty(other.Configs);
            Assert.Empty(none.Configs);
            Assert.Null(other.Admin);
        }

        [Fact]
        public void J15_Client_ExplainsAVersionMismatch_AndMarksAServerWithoutThePlugin()
        {
            using TcpListener listener = Listen();
            (ZNet client, Bare server) = Join(listener);
            // The bare server announces 1.3.9 and then sends error 3, which should leave the
            // client in ErrorVersion status.
            server.Rpc.Invoke("HungerPangs_Version", "1.3.9");
            server.Rpc.Invoke("Error", 3);
            Assert.True(Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorVersion));
            client.Shutdown();
            var startup = new FejdStartup();
            startup.ShowConnectError();
            // The message should name both sides: the server's 1.3.9 and the local 1.4.0.
            Assert.StartsWith("Hunger Pangs: version mismatch.\nThis server requires 1.3.9 — you have 1.4.0.",
                startup.m_connectionFailedError.text);

            (client, server) = Join(listener);
            server.Rpc.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake"));
            server.Rpc.Register<ZPackage>("PeerInfo", (rpc, info) => rpc.Invoke("PeerInfo", new ZPackage()));
            Assert.True(Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected, server.Rpc));
            Assert.True(VersionGate.ConnectedToVanillaServer);
        }

        [Fact]
        public void J16_Client_AdoptsTheServerSettings_LockedAsNonAdmin_AndGetsItsOwnBackOnShutdown()
        {
            ConfigEntry<bool> autoEat = Entry<bool>("General", "02. Auto-Eat"), keep = Entry<bool>("General", "11. Keep Food On Death");
            using TcpListener listener = Listen();
            (ZNet client, Bare server) = Join(listener);

            // Both values arrive in one package, so once Auto-Eat reads false, Keep Food On Death
            // is checked without a further wait. No admin message is sent, so the entries are
            // expected to lock.
            server.Rpc.Invoke("HungerPangs_Config", Bundle(autoEat: false, keepFoodOnDeath: true));
            Assert.True(Until(() => !autoEat.Value));
            Assert.True(keep.Value);
            Assert.True(Locked(autoEat));

            // The checks run right after Shutdown with no pumping, so restoring the local values
            // and unlocking must happen during the call itself.
            client.Shutdown();
            Assert.True(autoEat.Value);
            Assert.False(keep.Value);
            Assert.False(Locked(autoEat));
        }

        [Fact]
        public void J16_Server_SendsAChangedSettingToEveryPeer()
        {
            ZNet server = Server();
            Bare a = Bare.Client(server, "p1", "1.4.0"), b = Bare.Client(server, "p2", "1.4.0");
            // Each client gets one package on joining, so the changed setting must produce a
            // second.
            Assert.True(Until(() => a.Configs.Count == 1 && b.Configs.Count == 1, a.Rpc, b.Rpc));

            Set("General", "02. Auto-Eat", false);

            Assert.True(Until(() => a.Configs.Count == 2 && b.Configs.Count == 2, a.Rpc, b.Rpc));
            Assert.False(AutoEatIn(a.Configs[1]));
            Assert.False(AutoEatIn(b.Configs[1]));
        }

        [Fact]
        public void J17_AdminStatus_UnlocksTheSettings_NonAdminKeepsTheLock()
        {
            ConfigEntry<bool> autoEat = Entry<bool>("General", "02. Auto-Eat");
            using TcpListener listener = Listen();
            (ZNet client, Bare server) = Join(listener);
            // The bundle is sent first so the entries are in their synced state before admin
            // status arrives.
            server.Rpc.Invoke("HungerPangs_Config", Bundle(autoEat: true, keepFoodOnDeath: false));

            server.Rpc.Invoke("HungerPangs_Admin", true);
            Assert.True(Until(() => AdminSync.IsAdmin));
            Assert.False(Locked(autoEat));

            server.Rpc.Invoke("HungerPangs_Admin", false);
            Assert.True(Until(() => !AdminSync.IsAdmin));
            Assert.True(Locked(autoEat));
        }

        [Fact]
        public void J18_Server_AppliesAndBroadcastsAnAdminsBundle_AndIgnoresANonAdmins()
        {
            ConfigEntry<bool> autoEat = Entry<bool>("General", "02. Auto-Eat");
            // Setting true fixes the starting value regardless of earlier tests, and registers an
            // undo.
            Set("General", "02. Auto-Eat", true);   // set back when the test ends
            // The file is deleted before any client connects, yet "admin-id" is still expected to
            // be admin, so it only has to exist while the server starts.
            File.WriteAllText("adminlist.txt", "admin-id\n");
            ZNet server;
            try { server = Server(); }
            finally { File.Delete("adminlist.txt"); }
            Bare admin = Bare.Client(server, "admin-id", "1.4.0"), guest = Bare.Client(server, "guest-id", "1.4.0");
            Assert.True(Until(() => admin.Admin == true && guest.Admin == false && admin.Configs.Count == 1 && guest.Configs.Count == 1,
                admin.Rpc, guest.Rpc));

            // The guest's bundle runs for the full settle time, and must neither change the
            // server's value nor trigger a new broadcast.
            guest.Rpc.Invoke("HungerPangs_AdminConfig", Bundle(autoEat: false, keepFoodOnDeath: false));
            Settle(admin.Rpc, guest.Rpc);
            Assert.True(autoEat.Value);
            Assert.Single(admin.Configs);

            admin.Rpc.Invoke("HungerPangs_AdminConfig", Bundle(autoEat: false, keepFoodOnDeath: false));
            // The admin's bundle is applied on the server and rebroadcast to both peers, including
            // the admin who sent it.
            Assert.True(Until(() => admin.Configs.Count == 2 && guest.Configs.Count == 2, admin.Rpc, guest.Rpc));
            Assert.False(autoEat.Value);
            Assert.False(AutoEatIn(guest.Configs[1]));
        }
    }
}
