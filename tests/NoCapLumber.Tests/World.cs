using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using NoCapLumber;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

// The plug-in is loaded once into this process, and its patches and statics are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoCapLumber.Tests;

// The plug-in as the Chainloader loads it into an empty config folder, with the game's objects the
// tests swing with. After each test the file as the plug-in wrote it is put back and reloaded.
public abstract class World : IDisposable
{
    protected static readonly string ConfigFile = Path.Combine(Directory.CreateTempSubdirectory("nocaplumber").FullName, "zenritor.NoCapLumber.cfg");
    protected static readonly NoCapLumberPlugin Plugin;
    protected static readonly string WrittenAtLoad;
    protected readonly Player player = new GameObject("Player").AddComponent<Player>();
    private Attack? lastAttack;

    protected World()
    {
        Player.m_localPlayer = player;
        Time.time += 10f;
        Engine.RunFrame();
    }

    static World()
    {
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile)!;
        Plugin = (NoCapLumberPlugin)Chainloader.LoadPlugin(typeof(NoCapLumberPlugin));
        WrittenAtLoad = File.ReadAllText(ConfigFile);
        // Values set by the tests are not written back to the file.
        Plugin.Config.SaveOnConfigSet = false;
    }

    public void Dispose()
    {
        File.WriteAllText(ConfigFile, WrittenAtLoad);
        Plugin.Config.Reload();
    }

    // Writes the file as at load, with one entry set to another value.
    protected static void WriteConfig(string key, string value)
    {
        File.WriteAllText(ConfigFile, Regex.Replace(WrittenAtLoad, $"^{key} = .*$", $"{key} = {value}", RegexOptions.Multiline));
    }

    protected static ItemDrop.ItemData Weapon(ItemDrop.ItemData.AnimationState animation, float chop, float slash, Skills.SkillType skill = Skills.SkillType.Axes)
    {
        ItemDrop.ItemData weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_animationState = animation;
        weapon.m_shared.m_damages = new HitData.DamageTypes { m_chop = chop, m_slash = slash };
        weapon.m_shared.m_attack.m_resetChainIfHit = DestructibleType.Tree;
        return weapon;
    }

    protected static readonly ItemDrop.ItemData Axe = Weapon(ItemDrop.ItemData.AnimationState.OneHanded, 40f, 20f);
    protected static readonly ItemDrop.ItemData BattleAxe = Weapon(ItemDrop.ItemData.AnimationState.TwoHandedAxe, 60f, 30f);

    // A new target, the only one in the world, as in the host.
    protected static T Target<T>(string name, float health = 200f) where T : DamageTarget
    {
        foreach (DamageTarget old in UnityEngine.Object.FindObjectsOfType<DamageTarget>())
        {
            UnityEngine.Object.Destroy(old.gameObject);
        }

        T target = new GameObject(name).AddComponent<T>();
        target.m_health = health;
        return target;
    }

    // One swing as the host makes it: Start after the previous swing, the hit, root motion, Stop.
    // Returns the swing and its lunge.
    protected (Attack attack, float lunge) Swing(ItemDrop.ItemData weapon, DamageTarget? target, float secondsSinceLast = 0.2f)
    {
        Time.time += secondsSinceLast;
        player.m_rightItem = weapon;
        if (target != null)
        {
            target.transform.position = player.transform.position + player.transform.forward * 1.5f;
        }

        Attack attack = weapon.m_shared.m_attack.Clone();
        attack.Start(player, null!, null!, null!, null!, weapon, lastAttack!, secondsSinceLast, 1f);
        attack.DoMeleeAttack();
        Vector3 start = player.transform.position;
        player.AddRootMotion(player.transform.forward * 0.5f);
        attack.Stop();
        lastAttack = attack;
        Engine.RunFrame();
        return (attack, MathF.Sqrt((player.transform.position - start).sqrMagnitude));
    }

    protected static HitData Hit(DamageTarget target, Character? attacker, HitData.HitType hitType = HitData.HitType.PlayerHit, float chop = 40f)
    {
        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_chop = chop, m_slash = 20f }, m_hitType = hitType };
        hit.SetAttacker(attacker);
        target.Damage(hit);
        return hit;
    }

    // The bar's width and colour, or null while hidden.
    protected static (float width, Color colour)? Bar()
    {
        GameObject? bar = GameObject.Find("ColorRoot");
        return bar != null && bar.activeInHierarchy ? (bar.GetComponent<RectTransform>().sizeDelta.x, bar.GetComponent<UnityEngine.UI.Image>().color) : null;
    }

    protected static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected static string ConfigFolder(params string[] lines)
    {
        string dir = Directory.CreateTempSubdirectory("nocaplumber").FullName;
        File.WriteAllLines(Path.Combine(dir, "zenritor.NoCapLumber.cfg"), lines);
        return dir;
    }
}

// The example host in its own process, fed commands on standard input. While a test waits for its
// output, this process runs frames, so that a server or client here keeps working.
public sealed class Host : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Host(string configDir, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(configDir);
        args.ToList().ForEach(start.ArgumentList.Add);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => lines.Add(e.Data ?? "");
        process.BeginOutputReadLine();
    }

    public string Send(string command, string expected)
    {
        process.StandardInput.WriteLine(command);
        return Expect(expected);
    }

    public string Expect(string expected)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 15;)
        {
            Engine.RunFrame();
            if (lines.TryTake(out string? line, 20) && line.Contains(expected))
            {
                return line;
            }
        }

        throw new XunitException($"the host printed no line with '{expected}'");
    }

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000))
        {
            process.Kill();
        }
    }
}
