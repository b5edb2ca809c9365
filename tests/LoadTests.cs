/*
 * Checks that loading the plug-in patches every method targeted by the attribute-marked methods of
 * Instinct.Patches, and that its config file has no Enabled entry. A one-second fight then has to
 * fill Director.Fights and Brain.States. Destroying Loader must remove every one of those patches
 * and empty both tables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Instinct;
using UnityEngine;
using Xunit;

public class LoadTests : World
{
    /// <summary>Every method that a patch in Patches names, resolved as Harmony resolves it.</summary>
    private static List<MethodBase> Targets()
    {
        List<MethodBase> list = new List<MethodBase>();
        foreach (MethodInfo m in typeof(Plugin).Assembly.GetType("Instinct.Patches").GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
        {
            // Merge folds all Harmony attributes on one method into a single target. Methods that
            // name no declaring type, such as helpers, are skipped.
            HarmonyMethod info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(m));
            if (info.declaringType != null)
                list.Add(AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes));
        }
        return list;
    }

    private static bool PatchedByPlugin(MethodBase m)
    {
        HarmonyLib.Patches p = Harmony.GetPatchInfo(m);
        // Owners lists the Harmony ids that patched the method, so patches made by any other id do
        // not count.
        return p != null && p.Owners.Contains(Plugin.Guid);
    }

    [Fact]
    public void AwakePatchesEveryHookAndDestroyUndoesIt()
    {
        List<MethodBase> targets = Targets();
        // Distinct keeps two patches on the same method from being counted twice toward the 19.
        Assert.Equal(19, targets.Distinct().Count());
        Assert.All(targets, m => Assert.True(PatchedByPlugin(m), m.DeclaringType + "." + m.Name));
        Assert.DoesNotContain("Enabled", File.ReadAllText(Plugin.Config.ConfigFilePath));

        Host.AddPlayer(At(0, 0));
        Host.AddMonster("Goblin", At(6, 0), Host.Melee("Club"));
        Host.Run(1f);
        Assert.NotEmpty(Director.Fights);
        Assert.NotEmpty(Brain.States);

        Object.Destroy(Loader);
        Assert.All(targets, m => Assert.False(PatchedByPlugin(m)));
        Assert.Empty(Director.Fights);
        Assert.Empty(Brain.States);
    }
}
