using System;
using System.IO;
using System.Linq;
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

    /// <summary>The plug-in's static fields, as a fresh process has them before any test ran.</summary>
    private static readonly FieldInfo[] statics = typeof(Plugin).Assembly.GetTypes()
        .Where(t => !t.ContainsGenericParameters)
        .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
        .Where(f => !f.IsLiteral).ToArray();
    private static readonly object[] fresh = statics.Select(f => f.GetValue(null)).ToArray();

    protected World(bool batchMode = false)
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "instinct-tests", Guid.NewGuid().ToString("N"));
        Application.isBatchMode = batchMode;
        Host.Reset();
        // The plug-in's static state outlives a world (its binding, timers and tables): each test
        // starts with it as a fresh process has it.
        for (int i = 0; i < statics.Length; i++)
            if (!statics[i].IsInitOnly) statics[i].SetValue(null, fresh[i]);
            else statics[i].FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(fresh[i], null);
        Loader = new GameObject("BepInEx_Manager");
        Plugin = Loader.AddComponent<Plugin>();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Loader);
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
