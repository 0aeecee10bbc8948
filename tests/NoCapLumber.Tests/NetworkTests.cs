using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ServerSync;
using UnityEngine;
using Xunit;
using static NoCapLumber.NoCapLumberPlugin;

namespace NoCapLumber.Tests;

public class NetworkTests : World
{
    private const string Sync = "zenritor.NoCapLumber";

    [Fact]
    public void HeadlessHostsSkipTheUiPatches()
    {
        // Either flag alone must mark the host headless: in the stub engine -batchmode sets
        // isBatchMode and -nographics gives a Null graphics device.
        foreach (string flag in new[] { "-batchmode", "-nographics" })
        {
            using Host host = new Host(ConfigFolder(), flag);
            host.Expect("Skipping client-only UI patches on headless server.");
            host.Send("equip battleaxe", "equipped");
            Assert.EndsWith("bar hidden", host.Send("hit tree", "tree:"));
        }
    }

    [Fact]
    public void ClientTakesTheLockedServersValuesUntilItDisconnects()
    {
        string port = FreePort().ToString();
        // The client's file only hides its bar, which must hold while it runs on the server's 0.5:
        // 60 × 0.5 = 30.
        Host server = new Host(ConfigFolder("[1 - General]", "Lock Configuration = On", "Battle Axe Tree Chop Damage Multiplier = 0.5"), "--server", port, "-batchmode");
        server.Expect("listening");
        using Host client = new Host(ConfigFolder("[2 - UI]", "Tree Health UI Mode = Off"), "--connect", port);
        client.Expect("the server's values are applied");
        client.Send("equip battleaxe", "equipped");
        string line = client.Send("hit tree", "tree:");
        Assert.Contains("chop 30", line);
        Assert.EndsWith("bar hidden", line);
        // With the server gone the client falls back to its file, which leaves the multiplier at
        // its default: 60 × 0.7 = 42.
        server.Dispose();
        client.Expect("the local values are restored");
        Assert.Contains("chop 42", client.Send("hit tree", "tree:"));
    }

    [Fact]
    public void ServerChangesAndItsLockReachConnectedClients()
    {
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        try
        {
            int port = FreePort();
            net.StartServer(port);
            using Host client = new Host(ConfigFolder("[1 - General]", "Battle Axe Tree Chop Damage Multiplier = 0.6"), "--connect", port.ToString());
            client.Expect("the server's values are applied");
            client.Send("equip battleaxe", "equipped");
            // WriteConfig starts from the file as at load, where the lock is on; the reload must
            // push 0.3 to the client: 60 × 0.3 = 18.
            WriteConfig("Battle Axe Tree Chop Damage Multiplier", "0.3");
            Plugin.Config.Reload();
            client.Expect("the server's values are applied");
            Assert.Contains("chop 18", client.Send("hit tree", "tree:"));
            // This write restores the load multiplier but unlocks, so the client uses its own 0.6:
            // 60 × 0.6 = 36.
            WriteConfig("Lock Configuration", "Off");
            Plugin.Config.Reload();
            client.Expect("the local values are restored");
            Assert.Contains("chop 36", client.Send("hit tree", "tree:"));
        }
        finally
        {
            UnityEngine.Object.Destroy(net.gameObject);
        }
    }

    [Fact]
    public void ServerRefusesAClientWithoutTheMod()
    {
        string port = FreePort().ToString();
        using Host server = new Host(ConfigFolder(), "--server", port, "-batchmode");
        server.Expect("listening");
        using Host client = new Host(ConfigFolder(), "--vanilla", "--connect", port);
        server.Expect("NoCapLumber: refused a client without the mod");
        client.Expect("ZNet: disconnected");
    }

    [Fact]
    public void PeersBelowTheMinimumVersionAreRefusedOnEitherSide()
    {
        int port = FreePort();
        ZNet server = new GameObject("ZNet").AddComponent<ZNet>();
        server.StartServer(port);
        // A bare ZRpc stands for a 1.0.4 client; its IsConnected turns false once its read loop
        // fails on the server's close, since an end of stream is an IOException.
        ZRpc oldClient = new ZRpc(new TcpClient("127.0.0.1", port));
        oldClient.Invoke(Sync + " Version", Package("1.0.4"));
        Assert.True(Until(() => !oldClient.IsConnected()));
        UnityEngine.Object.Destroy(server.gameObject);

        (ZNet client, ZRpc oldServer) = ConnectToRawServer();
        oldServer.Invoke(Sync + " Version", Package("1.0.4"));
        Assert.True(Until(() => client.GetPeers().Count == 0));
        UnityEngine.Object.Destroy(client.gameObject);
    }

    [Fact]
    public void ClientHoldsItsOwnValuesWhileLockedAndRestoresThemAtDisconnect()
    {
        ConfigSync configSync = (ConfigSync)typeof(NoCapLumberPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        CustomSyncedValue<string> custom = new CustomSyncedValue<string>(configSync, "custom", "local");
        (ZNet client, ZRpc server) = ConnectToRawServer();
        try
        {
            // 1.0.5 passes; the config package is a count, 3, then name and value pairs, with
            // config entries named by section and key.
            server.Invoke(Sync + " Version", Package("1.0.5"));
            server.Invoke(Sync + " ConfigSync", Package(3, "[1 - General] Lock Configuration", "On", "[1 - General] Battle Axe Tree Chop Damage Multiplier", "0.3", "custom", "server"));
            Assert.True(Until(() => custom.Value == "server"));
            // Local changes made while locked are kept aside; World's Dispose reload undoes the
            // 0.6.
            _battleAxeTreeChopDamageMultiplier.Value = 0.6f;
            custom.AssignLocalValue("mine");
            Assert.Equal((0.3f, "server"), (_battleAxeTreeChopDamageMultiplier.Value, custom.Value));

            // ZNet drops the peer on a frame after the read loop sees the close, and the values
            // set while locked must then show.
            server.Dispose();
            Assert.True(Until(() => client.GetPeers().Count == 0));
            Assert.Equal((0.6f, "mine"), (_battleAxeTreeChopDamageMultiplier.Value, custom.Value));
            custom.AssignLocalValue("owner");
            Assert.Equal("owner", custom.Value);
        }
        finally
        {
            UnityEngine.Object.Destroy(client.gameObject);
        }
    }

    /// <summary>
    /// The connect finishes in the listener's backlog, so accepting afterwards does not block, and
    /// stopping the listener keeps the accepted socket open; the ZNet, being no server, sends
    /// PeerInfo at once.
    /// </summary>
    private static (ZNet client, ZRpc server) ConnectToRawServer()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ZNet client = new GameObject("ZNet").AddComponent<ZNet>();
        client.Connect(((IPEndPoint)listener.LocalEndpoint).Port);
        ZRpc server = new ZRpc(listener.AcceptTcpClient());
        listener.Stop();
        return (client, server);
    }

    /// <summary>
    /// Ints go out as four-byte ints and anything else is cast to string, in argument order.
    /// </summary>
    private static ZPackage Package(params object[] values)
    {
        ZPackage package = new ZPackage();
        foreach (object value in values)
        {
            if (value is int number)
            {
                package.Write(number);
            }
            else
            {
                package.Write((string)value);
            }
        }

        return package;
    }

    private static bool Until(Func<bool> condition)
    {
        // Runs a frame before each check so ZNet and the plug-in act in this process; false after
        // 10 s fails the Assert.True around it.
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(20))
        {
            Engine.RunFrame();
            if (condition())
            {
                return true;
            }
        }

        return false;
    }
}
