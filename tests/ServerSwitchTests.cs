/*
 * Checks that a server picks up a hand edit of the config's Enabled line at a periodic check and
 * routes it to every peer and to each later joiner, that a client takes that state only from its
 * server, and that a broadcast failing on every check is logged at most once per 30 seconds. Start
 * builds the session and the routed RPC whose Sent list each test reads, SetEnabled rewrites the
 * file, and State and StateOf write and read the switch payload.
 */
using System;
using System.IO;
using System.Linq;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 2: the server's switch in its config file, carried to every player.</summary>
public class ServerSwitchTests : World
{
    /// <summary>
    /// Every switch call sent is checked against this method name.
    /// </summary>
    private const string Rpc = "Instinct_State";
    /// <summary>
    /// Kept so the client test can destroy it and end the session.
    /// </summary>
    private GameObject session;

    public ServerSwitchTests() : base(batchMode: true) { }

    private ZNet Start(bool server)
    {
        session = new GameObject("ZNet");
        ZNet net = session.AddComponent<ZNet>();
        net.m_isServer = server;
        // The tests then read ZRoutedRpc.instance, so this construction is what supplies the
        // object they inspect.
        new ZRoutedRpc();
        return net;
    }

    /// <summary>
    /// Adds one more second per edit, so edits at now give write times of now+1 s, now+2 s and so
    /// on, each later than the last even when two edits fall within one clock tick.
    /// </summary>
    private int stamp;

    /// <summary>A hand edit of the config file.</summary>
    private void SetEnabled(bool on)
    {
        string path = Plugin.Config.ConfigFilePath;
        // The text changes only if the opposite value is present; asking for the value already
        // there rewrites the file unchanged.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Enabled = " + (on ? "false" : "true"), "Enabled = " + (on ? "true" : "false")));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++stamp));
    }

    /// <summary>
    /// Reads the leading bool of the first parameter through a new package built from its bytes.
    /// </summary>
    private static bool StateOf(ZRoutedRpc.Call c) => new ZPackage(((ZPackage)c.Parameters[0]).GetArray()).ReadBool();

    private static ZPackage State(bool on)
    {
        ZPackage p = new ZPackage();
        p.Write(on);
        p.Write("1.0.4");
        // Rewinds so the receiver reads the bool first, then the version string.
        p.SetPos(0);
        return p;
    }

    [Fact]
    public void ServerBroadcastsAHandEditAtItsCheckAndTellsJoiners()
    {
        ZNet net = Start(server: true);
        net.PeerJoined(new ZRpc(), 11);
        net.PeerJoined(new ZRpc(), 12);
        // Runs past the first 10 s check so that check's sends are cleared before the edit.
        Host.Run(10.5f);
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        rpc.Sent.Clear();

        SetEnabled(false);
        float edited = Time.time, first = -1f;
        // Samples every 0.05 s and keeps the time of the first send seen.
        Host.Run(10.5f, 0.05f, () => { if (first < 0f && rpc.Sent.Count > 0) first = Time.time; });
        Assert.True(first > edited);
        Assert.Equal(new long[] { 11, 12 }, rpc.Sent.Select(c => c.Target).OrderBy(u => u));
        Assert.All(rpc.Sent, c => { Assert.Equal(Rpc, c.Method); Assert.False(StateOf(c)); });

        // Edited just after a check: nothing goes out until the next one, 10 s on.
        rpc.Sent.Clear();
        SetEnabled(true);
        float second = -1f;
        Host.Run(10.5f, 0.05f, () => { if (second < 0f && rpc.Sent.Count > 0) second = Time.time; });
        // One 10 s interval, give or take about a sample step.
        Assert.InRange(second - first, 9.95f, 10.1f);
        Assert.All(rpc.Sent, c => Assert.True(StateOf(c)));

        rpc.Sent.Clear();
        net.PeerJoined(new ZRpc(), 13);
        ZRoutedRpc.Call joined = Assert.Single(rpc.Sent);
        Assert.Equal(13, joined.Target);
        Assert.True(StateOf(joined));
    }

    [Fact]
    public void ClientTakesTheStateOnlyFromItsServer()
    {
        Player player = Host.AddPlayer(At(0, 0));
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 10f), Host.Melee("Club"));
        ZNet net = Start(server: false);
        net.PeerJoined(new ZRpc(), 1);
        Host.Run(0.1f);

        // Sender 99 is not the joined peer 1, so it must be ignored.
        ZRoutedRpc.instance.Receive(99, Rpc, State(false));
        Assert.False(ServerSwitch.ServerOff);
        ZRoutedRpc.instance.Receive(1, Rpc, State(false));
        Assert.True(ServerSwitch.ServerOff);
        Assert.False(Plugin.Active);
        // Emptied once the switch is off, so the run shows that nothing new is added while off.
        Director.Fights.Clear();
        Brain.States.Clear();
        Host.Run(2f);
        Assert.Empty(Director.Fights);
        Assert.Empty(Brain.States);

        UnityEngine.Object.Destroy(session);
        Host.Run(0.1f);
        Assert.False(ServerSwitch.ServerOff);
        Assert.True(Plugin.Active);
    }

    [Fact]
    public void AFailingTickIsLoggedOnceEvery30Seconds()
    {
        ZNet net = Start(server: true);
        net.PeerJoined(new ZRpc(), 11);
        net.GetPeers().Add(null);   // a broken peer entry: every broadcast fails on it
        Host.Run(10.5f);
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // Counts the lines that carry the switch's warning text.
            int Warnings() => log.ToString().Split('\n').Count(l => l.Contains("Instinct: server switch"));
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            bool on = true;
            float firstFail = -1f;
            rpc.Sent.Clear();
            SetEnabled(on = !on);
            Host.Run(55f, 0.05f, () =>
            {
                if (rpc.Sent.Count == 0) return;
                // Each check broadcasts a new state and fails; the next edit waits for the next check.
                rpc.Sent.Clear();
                if (firstFail < 0f) firstFail = Time.time;
                // During the first 29 s after the first failure, only the one warning may appear.
                if (Time.time - firstFail < 29f) Assert.Equal(1, Warnings());
                SetEnabled(on = !on);
            });
            Assert.True(firstFail > 0f);
            // Over 55 s, a second warning appears only after 30 s have passed.
            Assert.Equal(2, Warnings());
        }
        finally { Console.SetOut(console); }
    }
}
