// Stand-in for the game's impact surfaces: an ImpactProperties component receives an attack, shows the
// stock blood when its surface bleeds and hands the attack on to the body part on the same object.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class SurfaceData : UnityEngine.Object { public bool bleeds; }
public class Barcode : Il2CppObjectBase { public string ID; }
public class SurfaceDataCard : Il2CppObjectBase { public Barcode Barcode; }
/// <summary>Marker on every object the stock blood effects create.</summary>
public class StockBlood : MonoBehaviour { }

public class ImpactProperties : MonoBehaviour
{
    public SurfaceData surfaceData, _cachedSurfaceData;
    public SurfaceDataCard SurfaceDataCard;
    public List<Attack> wounds = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveAttack(Attack attack)
    {
        var surface = surfaceData ? surfaceData : _cachedSurfaceData;
        if (attack != null && surface && surface.bleeds)
        {
            SpawnBloodImpact(attack);
            ApplyWound(attack);
            BloodDecals.Spawn(attack.origin, attack.normal);
            EffectPool.Spawn("Blood spray", attack.origin);
        }
        var npc = GetComponent<MuscleCollisionBroadcaster>();
        if (npc) { npc.ReceiveAttack(attack); return; }
        var player = GetComponent<PlayerDamageReceiver>();
        if (player) player.ReceiveAttack(attack);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBloodImpact(Attack attack) => EffectPool.Make("Stock blood impact", attack.origin);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyWound(Attack attack) => wounds.Add(attack);
}

public static class BloodDecals
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(Vector3 point, Vector3 normal) => EffectPool.Make("Stock blood decal", point);
}

public static class EffectPool
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(string name, Vector3 point) => Make(name, point);
    internal static void Make(string name, Vector3 point)
    {
        var go = new GameObject(name);
        go.transform.position = point;
        go.AddComponent<StockBlood>();
    }
}
