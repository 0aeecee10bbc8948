// The example host: does the game's and the loader's part for the plug-in. It loads the plug-in,
// places a local player at the origin facing +z, runs frames and reads commands, one a line.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using NoCapLumber;
using UnityEngine;
using UnityEngine.UI;

// Invariant culture here and on threads started later keeps number parsing locale-free; under a
// comma-decimal culture "wait 1.5" would read as 15.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Gives the word after the first occurrence of name, or null when the flag is missing or comes
// last; "--server 2456" gives "2456".
string? Option(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

Stopwatch clock = Stopwatch.StartNew();
// Set before LoadPlugin, because BaseUnityPlugin's constructor builds the .cfg path from
// Paths.ConfigPath.
if (Option("--config") is string configPath)
{
    Paths.ConfigPath = Path.GetFullPath(configPath);
}

if (!args.Contains("--vanilla"))
{
    Chainloader.LoadPlugin(typeof(NoCapLumberPlugin));
}

Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
if (Option("--server") is string serverPort)
{
    net.StartServer(int.Parse(serverPort));
}

if (Option("--connect") is string connectPort)
{
    net.Connect(int.Parse(connectPort));
}

// A background thread queues console lines, so frames keep running between commands;
// CompleteAdding at end of input ends the loop once the queue is empty.
BlockingCollection<string> input = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
    {
        input.Add(line);
    }

    input.CompleteAdding();
}) { IsBackground = true }.Start();

Attack? lastAttack = null;
float lastAttackTime = 0f;
DamageTarget? target = null;
string targetKind = "";
while (!input.IsCompleted)
{
    RunFrame();
    if (input.TryTake(out string? line, 15))
    {
        // Repeated spaces add no words, and a blank line has none, so it prints the usage.
        Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}

Engine.Quit();

void RunFrame()
{
    // Real seconds since start, so the gap between two hit commands feeds the chain rule in
    // Attack.Start.
    Time.time = (float)clock.Elapsed.TotalSeconds;
    Engine.RunFrame();
}

void Execute(string[] words)
{
    switch (words.FirstOrDefault())
    {
        case "equip" when words.Length == 2 && Weapon(words[1]) is { } weapon:
            player.m_rightItem = weapon;
            Console.WriteLine($"equipped {words[1]}");
            break;
        case "hit" when words.Length == 2 && new[] { "tree", "log", "stump", "rock" }.Contains(words[1]):
            Hit(words[1]);
            break;
        case "wait" when words.Length == 2 && float.TryParse(words[1], out float seconds):
            for (Stopwatch waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(15))
            {
                RunFrame();
            }

            Console.WriteLine(Overlay());
            break;
        default:
            Console.WriteLine("commands: equip axe|battleaxe|dualaxes|club, hit tree|log|stump|rock, wait SECONDS");
            break;
    }
}

// Makes a new item on every call; since Attack.Start compares weapons by reference, equipping the
// same name again restarts the chain.
ItemDrop.ItemData? Weapon(string name)
{
    (Skills.SkillType skill, ItemDrop.ItemData.AnimationState animation, float chop, float slash, float blunt) = name switch
    {
        "axe" => (Skills.SkillType.Axes, ItemDrop.ItemData.AnimationState.OneHanded, 40f, 20f, 0f),
        "battleaxe" => (Skills.SkillType.Axes, ItemDrop.ItemData.AnimationState.TwoHandedAxe, 60f, 30f, 0f),
        "dualaxes" => (Skills.SkillType.Axes, ItemDrop.ItemData.AnimationState.DualAxes, 50f, 25f, 0f),
        "club" => (Skills.SkillType.Clubs, ItemDrop.ItemData.AnimationState.OneHanded, 0f, 0f, 40f),
        _ => default
    };
    if (skill == Skills.SkillType.None)
    {
        return null;
    }

    ItemDrop.ItemData item = new ItemDrop.ItemData();
    item.m_shared.m_skillType = skill;
    item.m_shared.m_animationState = animation;
    item.m_shared.m_damages = new HitData.DamageTypes { m_chop = chop, m_slash = slash, m_blunt = blunt };
    // Axes restart the chain after hitting a TreeBase or TreeLog, which report Tree; clubs never
    // do.
    item.m_shared.m_attack.m_resetChainIfHit = skill == Skills.SkillType.Axes ? DestructibleType.Tree : DestructibleType.None;
    return item;
}

void Hit(string kind)
{
    if (player.GetCurrentWeapon() is not { } weapon)
    {
        Console.WriteLine("nothing equipped");
        return;
    }

    // One target is kept per kind, so its ZDO health carries over between hits; asking for another
    // kind replaces it.
    if (target == null || targetKind != kind)
    {
        if (target != null)
        {
            UnityEngine.Object.Destroy(target.gameObject);
        }

        GameObject go = new GameObject(kind switch { "stump" => "Pine_Stump(Clone)", "rock" => "Rock(Clone)", "log" => "Log(Clone)", _ => "Tree(Clone)" });
        target = kind switch { "tree" => go.AddComponent<TreeBase>(), "log" => go.AddComponent<TreeLog>(), _ => go.AddComponent<Destructible>() };
        // The first hit starts from this value, since the ZDO holds no health yet.
        target.m_health = kind switch { "tree" => 200f, "stump" => 80f, _ => 100f };
        if (kind == "stump")
        {
            go.AddComponent<StaticPhysics>();
        }

        targetKind = kind;
    }

    // Moved 1.5 ahead before each swing, inside the range of 2 and in front, so DoMeleeAttack
    // picks it however far the player has lunged.
    target.transform.position = player.transform.position + player.transform.forward * 1.5f;
    // Each swing gets its own copy, which holds that swing's chain levels and last hit; the
    // previous copy and the time since it set the chain level.
    Attack attack = weapon.m_shared.m_attack.Clone();
    attack.Start(player, null!, null!, null!, null!, weapon, lastAttack!, Time.time - lastAttackTime, 1f);
    attack.DoMeleeAttack();
    Vector3 start = player.transform.position;
    player.AddRootMotion(player.transform.forward * 0.5f);
    // This is the player's move over one AddRootMotion of 0.5 forward; without the plug-in it
    // prints 0.5.
    Vector3 lunge = player.transform.position - start;
    attack.Stop();
    (lastAttack, lastAttackTime) = (attack, Time.time);
    RunFrame();

    HitData hit = attack.m_lastHit!;
    // Clamped at 0, and falling back to the starting value; a club's 40 blunt on a 100 rock shows
    // 60.
    float health = Math.Max(0f, target.m_nview.GetZDO().GetFloat(ZDOVars.s_health, target.m_health));
    Console.WriteLine($"{kind}: chain {attack.m_currentAttackCainLevel}, chop {hit.m_damage.m_chop:0.##}, slash {hit.m_damage.m_slash:0.##}, health {health:0.##}, speed {attack.m_speedFactor:0.##}, lunge {MathF.Sqrt(lunge.x * lunge.x + lunge.z * lunge.z):0.##}, {Overlay()}");
}

string Overlay()
{
    GameObject? bar = GameObject.Find("ColorRoot");
    if (bar == null || !bar.activeInHierarchy)
    {
        return "bar hidden";
    }

    Color c = bar.GetComponent<Image>().color;
    return $"bar {bar.GetComponent<RectTransform>().sizeDelta.x:0.##} colour {c.r:0.00}, {c.g:0.00}, {c.b:0.00}, {c.a:0.00}";
}
