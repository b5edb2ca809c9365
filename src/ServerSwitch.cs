using System.IO;
using BepInEx;
using UnityEngine;

namespace Instinct
{
    /// <summary>
    /// The on/off switch is server-authoritative: the server broadcasts its state to every client
    /// on change and on join, and otherwise periodically re-reads the config file.  While
    /// ServerOff is true clients block all non-vanilla behaviour without touching their own file,
    /// so toggling it back on makes this client start patching again on the spot.
    /// </summary>
    public static class ServerSwitch
    {
        private const string Rpc = "Instinct_State";
        public static bool ServerOff;

        private static ZRoutedRpc regOn;
        private static float nextCheck;
        private static System.DateTime cfgTime;
        private static bool lastSent = true;

        public static void Tick(Plugin p)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // Cleared here so that leaving a server never leaves this client blocked.
                ServerOff = false;   // local world / disconnected: the local bool decides
                regOn = null;
                return;
            }

            // A new ZRoutedRpc instance means a new session, so the handler is registered again
            // and the state reset.
            if (!ReferenceEquals(regOn, ZRoutedRpc.instance))
            {
                ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnState);
                regOn = ZRoutedRpc.instance;
                ServerOff = false;
                lastSent = Plugin.EnabledNow;   // joins will get this state from PeerInfo
            }

            if (!ZNet.instance.IsServer() || Time.time < nextCheck) return;
            // The file check and broadcast run at most every 10 seconds, on the server only.
            nextCheck = Time.time + 10f;

            // pick up hand edits of the config file
            string file = p.Config.ConfigFilePath;
            if (File.Exists(file))
            {
                System.DateTime mt = File.GetLastWriteTimeUtc(file);
                // The first reading only records the time; a reload happens only on a later
                // change.
                if (cfgTime != default(System.DateTime) && mt != cfgTime) p.Config.Reload();
                cfgTime = mt;
            }

            bool eff = Plugin.EnabledNow;
            // Peers are messaged only when the effective state changes; new joiners are covered by
            // PeerInfo.
            if (eff != lastSent)
            {
                lastSent = eff;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    SendTo(peer.m_uid);
            }
        }

        public static void SendTo(long uid)
        {
            // Uid 0 is never sent to.
            if (ZRoutedRpc.instance == null || uid == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Plugin.EnabledNow);
            // Receivers read only the leading bool; the string is trailing data.
            pkg.Write(Plugin.Version);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, Rpc, new object[] { pkg });
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            // State is accepted only from the server peer and never applied on the server itself.
            if (sp == null || sender != sp.m_uid) return;
            ServerOff = !pkg.ReadBool();
        }
    }
}
