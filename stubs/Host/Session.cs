// Stand-in for MelonLoader and the game loop: loads the mod assembly the way MelonLoader does
// (MelonInfo, registration, Harmony PatchAll, OnInitializeMelon), loads the stand-in level and
// runs frames at a fixed step. The commands a person or a script gives land here.
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Crimson;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;

namespace Host;

public sealed class Session
{
    public const float Step = 1f / 60f;
    static readonly HashSet<Assembly> Patched = new();
    public readonly MelonMod Mod;
    public Level Level { get; private set; } = null!;
    internal Loopback? Peer { get; private set; }

    public Session(string level = "Stand-in level", params MelonBase[] others)
    {
        SceneState.Reset();
        Time.fixedDeltaTime = Step;
        Page.ResetRoot();
        Hooking.Reset();
        MelonBase.RegisteredMelons.Clear();
        MelonBase.RegisteredMelons.AddRange(others);
        NetworkEffects.Transport = null;
        // MelonLoader finds mods as assembly files in its Mods folder. Here the mod assembly is
        // loaded by name, and its MelonInfo attribute supplies the type to create.
        var assembly = Assembly.Load("Crimson");
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        Mod.Info = info;
        Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        MelonBase.RegisteredMelons.Add(Mod);
        if (Patched.Add(assembly)) new Harmony(info.Name).PatchAll(assembly);
        Mod.OnInitializeMelon();
        Load(level);
    }

    public void Load(string name)
    {
        var info = new LevelInfo(name, "Host." + name);
        Hooking.RaiseLevelLoading(info);
        SceneState.UnloadScene();
        Level = new Level(name);
        Hooking.RaiseLevelLoaded(info);
        if (Peer != null) NetworkEffects.Transport = Peer = new Loopback(name);
    }

    /// <summary>
    /// Unity runs FixedUpdate zero or more times a frame, as elapsed time demands, and Update once.
    /// Here each frame is exactly one fixed update, then one update, then the clock moves on by
    /// Step.
    /// </summary>
    public void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Mod.OnFixedUpdate();
            foreach (var muscle in Level.Puppet.muscles) muscle.MusclePdDrive(1f, 1f, 1f);
            Mod.OnUpdate();
            Time.Advance(Step);
        }
    }

    public void Quit() => Mod.OnDeinitializeMelon();

    /// <summary>An attack delivered as the game delivers it: ImpactProperties.ReceiveAttack on the hit collider, aimed from in front.</summary>
    public Attack Shoot(string target, float damage = 30, AttackType type = AttackType.Piercing)
    {
        Collider collider; Vector3 side;
        if (target.StartsWith("player ")) { var part = Enum.Parse<PlayerDamageReceiver.BodyPart>(target[7..], true); collider = Level.Receivers[part].GetComponent<BoxCollider>(); side = Level.Rig.transform.forward; }
        else if (target == "floor") { collider = Level.Floor; side = Vector3.up; }
        else if (target == "wall") { collider = Level.Wall; side = Vector3.back; }
        else if (target == "prop") { collider = Level.Prop; side = Vector3.up; }
        else { collider = Level.MuscleNamed(target).colliders[0]; side = Vector3.forward; }
        // A little above the middle of the facing side, so a shot is not dead centre.
        var aim = collider.bounds.center + Vector3.up * (collider.bounds.extents.y * .3f) - side * .01f;
        var from = aim + side;
        if (!collider.Raycast(new Ray(from, aim - from), out var hit, 2f)) throw new InvalidOperationException("shot missed " + target);
        var attack = new Attack { origin = hit.point, direction = (aim - from).normalized, normal = hit.normal, collider = collider, damage = damage, attackType = type };
        collider.GetComponent<ImpactProperties>().ReceiveAttack(attack);
        return attack;
    }

    public void Explode(Vector3 at, float radius)
    {
        var go = new GameObject("Explosion");
        go.transform.position = at;
        var force = go.AddComponent<SimpleExplosionForce>();
        force.radius = radius;
        // Unity calls OnEnable itself when AddComponent adds a component to an active object; here
        // it is called by hand.
        force.OnEnable();
    }

    public void Bomb(Vector3 at)
    {
        var go = new GameObject("Arena bomb");
        go.transform.position = at;
        go.AddComponent<Arena_Bomb>().ExplodeBomb();
    }

    public void Npc(string action)
    {
        var puppet = Level.Puppet;
        switch (action)
        {
            case "respawn": puppet.gameObject.SetActive(true); puppet.hasBeenDespawned = false; puppet.OnPoolSpawn(); break;
            // In Unity, SetActive(false) on an active object calls OnDisable by itself; here it is
            // called by hand afterwards.
            case "despawn": puppet.hasBeenDespawned = true; puppet.gameObject.SetActive(false); puppet.OnDisable(); break;
            case "resurrect": Level.Nav.Resurrect(); break;
            default: throw new ArgumentException(action);
        }
    }

    /// <summary>Presses a BoneMenu function, or sets a value when one is given (the last word of the line).</summary>
    public void Menu(string line)
    {
        var element = Page.Find(line);
        if (element != null) { element.Press(); return; }
        var cut = line.LastIndexOf(' ');
        element = cut > 0 ? Page.Find(line[..cut]) : null;
        if (element == null) throw new ArgumentException("no menu element " + line);
        element.Set(line[(cut + 1)..]);
    }

    public void InstallPeer() => NetworkEffects.Transport = Peer = new Loopback(Level.Name);

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public const string Usage = "commands: frames N | shoot TARGET [DAMAGE] [TYPE] | explode X Y Z RADIUS | bomb X Y Z | npc respawn|despawn|resurrect | menu PATH [VALUE] | level NAME | peer | show | quit";

    /// <summary>Runs one command line; returns false on quit.</summary>
    public bool Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            var rest = line.Trim()[words[0].Length..].Trim();
            switch (words[0])
            {
                case "frames": Frames(int.Parse(words[1])); break;
                case "shoot":
                    var args = words.Skip(1).ToList();
                    var type = AttackType.Piercing; var damage = 30f;
                    if (args.Count > 1 && Enum.TryParse<AttackType>(args[^1], true, out var parsedType) && !float.TryParse(args[^1], CultureInfo.InvariantCulture, out _)) { type = parsedType; args.RemoveAt(args.Count - 1); }
                    if (args.Count > 1 && float.TryParse(args[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) { damage = parsed; args.RemoveAt(args.Count - 1); }
                    Shoot(string.Join(' ', args), damage, type);
                    break;
                case "explode": Explode(new(F(words[1]), F(words[2]), F(words[3])), F(words[4])); break;
                case "bomb": Bomb(new(F(words[1]), F(words[2]), F(words[3]))); break;
                case "npc": Npc(words[1]); break;
                case "menu": Menu(rest); break;
                case "level": Load(rest); break;
                case "peer": InstallPeer(); break;
                case "show": Console.Write(Show.Text(this)); break;
                case "quit": Quit(); return false;
                default: Console.WriteLine(Usage); break;
            }
        }
        catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        {
            Console.WriteLine(Usage);
        }
        return true;
    }
}
