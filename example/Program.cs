// The host's part, done as the game and its loader would: load the plug-in, build a small flat
// world with a player and some melee monsters, step frames and print what the monsters did.
// Usage: dotnet run --project example -- [monsters] [seconds]
using System;
using System.Globalization;
using System.Text;
using Instinct;
using UnityEngine;

int count = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 4;
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 20f;
const float dt = 0.05f;

Host.Reset();
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

Player player = Host.AddPlayer(Vector3.zero);
Humanoid[] monsters = new Humanoid[count];
int[] started = new int[count];
float[] startedAt = new float[count];
bool[] was = new bool[count];
for (int i = 0; i < count; i++)
{
    float a = i * 360f / count * Mathf.Deg2Rad;
    MonsterAI ai = Host.AddMonster("Goblin", new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 14f, Host.Melee("Club", damage: 1f));
    monsters[i] = ai.GetComponent<Humanoid>();
}

Console.WriteLine("Instinct example: " + count + " monsters, " + seconds + " s");
float start = Time.time;
int most = 0, frames = Mathf.FloorToInt(seconds / dt + 0.5f);
for (int f = 1; f <= frames; f++)
{
    Host.Tick(dt);
    int winding = 0;
    for (int i = 0; i < count; i++)
    {
        bool now = monsters[i] != null && monsters[i].InAttack();
        if (now && !was[i]) { started[i]++; startedAt[i] = Time.time; }
        // Started within one windup: the swings that are on their way at this moment.
        if (now && Time.time - startedAt[i] < 0.5f) winding++;
        was[i] = now;
    }
    most = Math.Max(most, winding);
    if (f % 20 != 0) continue;
    StringBuilder line = new StringBuilder();
    line.AppendFormat(CultureInfo.InvariantCulture, "t={0,4:0.0}s player health {1,5:0.0} |", Time.time - start, player.GetHealth());
    for (int i = 0; i < count; i++)
        line.AppendFormat(CultureInfo.InvariantCulture, " #{0}: {1,4:0.0} m, {2} attacks{3} |", i,
            Utils.DistanceXZ(monsters[i].transform.position, player.transform.position), started[i], was[i] ? " (swinging)" : "");
    Console.WriteLine(line);
}
Console.WriteLine("Most swings on their way at the same moment: " + most);
UnityEngine.Object.Destroy(loader);
Console.WriteLine("Plug-in unloaded.");
