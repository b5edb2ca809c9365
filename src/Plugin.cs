/*
 * Plugin entry point. Awake binds an Enabled config entry only on a batch-mode process, gives
 * every tuning option a fixed value, and then applies the Harmony patches in Patches. Active
 * combines that enabled flag with ServerSwitch.ServerOff. Update ticks ServerSwitch every frame
 * and throttles its failure warnings. OnDestroy removes the patches and clears the shared Director
 * and Brain state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Instinct
{
    [BepInPlugin(Guid, "Instinct", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.renritix.instinct";
        public const string Version = "1.0.4";

        private static ConfigEntry<bool> serverEnabled;
        private static bool localEnabled = true;
        /// <summary>
        /// On a process that is not in batch mode, serverEnabled stays null, so the local flag,
        /// always true here, decides.
        /// </summary>
        public static bool EnabledNow => serverEnabled == null ? localEnabled : serverEnabled.Value;

        /// <summary>
        /// Options are exposed through .Value like config entries but are never bound to the config
        /// file. They hold only what Awake sets.
        /// </summary>
        public sealed class Fixed<T>
        {
            public readonly T Value;
            public Fixed(T v) { Value = v; }
        }

        private static Fixed<T> Opt<T>(T v) => new Fixed<T>(v);

        /// <summary>
        /// Every option is null until Awake runs, so reading .Value earlier throws a
        /// NullReferenceException.
        /// </summary>
        public static Fixed<int> Tokens;
        public static Fixed<float> RingGap, Spacing;
        public static Fixed<string> UseGameIn;
        public static Fixed<bool> ReadBlock, PunishTired;
        public static Fixed<bool> Flyers;
        public static Fixed<float> Recovery;
        public static Fixed<bool> Band, Audience;
        public static Fixed<bool> SideTeam;
        public static Fixed<bool> AfterDraw;
        public static Fixed<bool> CurveIn;
        public static Fixed<bool> RearWatch;
        public static Fixed<bool> Pincer;
        public static Fixed<bool> TurnWalk;
        public static Fixed<bool> NoCrossFront;
        public static Fixed<bool> PressOnMove;
        public static Fixed<bool> HitNow;
        public static Fixed<bool> Intercept;
        public static Fixed<bool> ChaseRunner;
        public static Fixed<bool> PassStrike;
        public static Fixed<bool> KeepPressure;
        public static Fixed<bool> FreeArchers;
        public static Fixed<bool> Harass;
        public static Fixed<float> HarassRing;
        public static Fixed<bool> NoStack;
        public static Fixed<bool> Fight;
        public static Fixed<bool> Pack;
        public static Fixed<string> PackPrefabs;
        public static Fixed<bool> Suppress;
        public static Fixed<bool> Dodge;
        public static Fixed<bool> Bubble;
        public static Fixed<bool> FlushOut;
        public static Fixed<bool> Shout;
        public static Fixed<float> DodgeChance;
        public static Fixed<float> RetreatChance;
        public static Fixed<bool> PredictReach;
        public static Fixed<float> Stagger;
        public static Fixed<bool> SteadyTarget;
        public static Fixed<float> Split;
        public static Fixed<string> NoClimb;
        public static Fixed<bool> Bridges;
        public static Fixed<float> StrikeDepth;
        public static Fixed<string> BridgePieces;
        public static Fixed<string> Styles;
        public static Fixed<float> NearGap, FarGap;
        public static Fixed<float> DefendRadius;
        public static Fixed<float> Patience;
        public static Fixed<bool> FlankBehind;
        public static Fixed<float> AllyDown;
        public static Fixed<bool> StarSkill;

        /// <summary>
        /// Gated by both the local or config flag and the switch state kept by ServerSwitch.
        /// </summary>
        public static bool Active => EnabledNow && !ServerSwitch.ServerOff;

        private Harmony harmony;

        private void Awake()
        {
            // Only a batch-mode process gets a bound, editable Enabled entry.
            if (Application.isBatchMode)
                serverEnabled = Config.Bind("General", "Enabled", true,
                    "false turns Instinct off for every connected player; true turns it on. Re-read every 10 seconds.");
            Tokens = Opt(2);
            RingGap = Opt(2.5f);
            Spacing = Opt(2.2f);
            // Comma-separated Name:word pairs, where "*" is one of the names.
            UseGameIn = Opt("*:guard,Draugr:pass,Skeleton:still,Skeleton:back_off,Skeleton:pass");
            ReadBlock = Opt(true);
            PunishTired = Opt(true);
            Flyers = Opt(true);
            Suppress = Opt(true);
            Dodge = Opt(true);
            DodgeChance = Opt(0.5f);
            Bubble = Opt(true);
            RetreatChance = Opt(0.5f);
            FlushOut = Opt(true);
            Shout = Opt(true);
            Band = Opt(true);
            Audience = Opt(true);
            SideTeam = Opt(true);
            AfterDraw = Opt(true);
            TurnWalk = Opt(true);
            NoCrossFront = Opt(true);
            PressOnMove = Opt(true);
            PassStrike = Opt(true);
            FreeArchers = Opt(true);
            Harass = Opt(true);
            HarassRing = Opt(0.45f);
            NoStack = Opt(true);
            Fight = Opt(true);
            Pack = Opt(true);
            PackPrefabs = Opt("Wolf,Ulv");
            KeepPressure = Opt(true);
            StrikeDepth = Opt(0.55f);
            ChaseRunner = Opt(true);
            HitNow = Opt(true);
            Intercept = Opt(true);
            Pincer = Opt(true);
            CurveIn = Opt(true);
            RearWatch = Opt(true);
            Recovery = Opt(0.5f);
            Stagger = Opt(0.45f);
            Bridges = Opt(true);
            BridgePieces = Opt("log,beam,pole,floor_1x1");
            NoClimb = Opt("stair");
            Split = Opt(0.5f);
            SteadyTarget = Opt(true);
            PredictReach = Opt(true);
            // Comma-separated Name=word pairs keyed by prefab name.
            Styles = Opt("Wolf=close,Ulv=close,Fenring=close,Draugr_Ranged=far,GoblinArcher=far");
            NearGap = Opt(0.8f);
            FarGap = Opt(4.5f);
            DefendRadius = Opt(12f);
            Patience = Opt(6f);
            FlankBehind = Opt(true);
            AllyDown = Opt(1.5f);
            StarSkill = Opt(true);
            // Patching happens after every option is set, so patched code never sees a null option
            // once Awake completes.
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// Earliest time another server-switch warning may be logged.
        /// </summary>
        private float switchWarn;

        private void Update()
        {
            // Exceptions from Tick are caught so Update keeps running. At most one warning is
            // logged every 30 s.
            try { ServerSwitch.Tick(this); }
            catch (System.Exception e)
            {
                if (Time.time > switchWarn)
                {
                    switchWarn = Time.time + 30f;
                    Logger.LogWarning("Instinct: server switch " + e.Message);
                }
            }
        }

        private void OnDestroy()
        {
            // Unpatches first, then clears Director.Fights and Brain.States.
            if (harmony != null) harmony.UnpatchSelf();
            Director.Fights.Clear();
            Brain.States.Clear();
        }
    }
}
