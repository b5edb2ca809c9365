using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>
/// One test's world: a fresh host world and the plug-in loaded into it as the loader would, with a
/// config folder of its own; disposing unloads the plug-in. The host's world is static, so every
/// test is in one collection and they run one at a time.
/// </summary>
[Collection("host")]
public abstract class World : IDisposable
{
    protected readonly GameObject Loader;
    protected readonly Plugin Plugin;

    protected World(bool batchMode = false)
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "instinct-tests", Guid.NewGuid().ToString("N"));
        Application.isBatchMode = batchMode;
        Host.Reset();
        // NavLinks' tables are static and outlive a world; each test starts with them empty, as a
        // fresh process has them.
        foreach (FieldInfo f in typeof(NavLinks).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            if (f.IsInitOnly) f.FieldType.GetMethod("Clear").Invoke(f.GetValue(null), null);
            else f.SetValue(null, Activator.CreateInstance(f.FieldType));
        Loader = new GameObject("BepInEx_Manager");
        Plugin = Loader.AddComponent<Plugin>();
    }

    public virtual void Dispose()
    {
        UnityEngine.Object.Destroy(Loader);
        // The binding is static and outlives the plug-in; the next test starts without it.
        typeof(Plugin).GetField("serverEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Application.isBatchMode = false;
        Host.Reset();
    }

    protected static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>What the plug-in's brain last did with the monster.</summary>
    protected static string Mode(MonsterAI ai) => Brain.States.TryGetValue(ai, out Brain.State s) ? s.Mode : "";

    private protected static Director.Member MemberOf(Character target, MonsterAI ai)
        => Director.Fights.TryGetValue(target, out Director.Fight f) ? f.Members.Find(m => m.Ai == ai) : null;
}

[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }
