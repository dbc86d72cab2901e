// Stand-in for the game's combat, audio, avatar and bomb types: plain data plus the few methods the mod hooks.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Slice, Stab, Explosion, Fire, Burning, Freezing }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack : Il2CppObjectBase
    {
        public Vector3 origin, direction, normal;
        public float damage;
        public Data.AttackType attackType;
        public Collider collider;
    }

    public class SimpleExplosionForce : MonoBehaviour
    {
        public float radius = 5f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public class Audio3dManager : MonoBehaviour
    {
        /// <summary>The low-pass cutoff last set, in Hz.</summary>
        public float lowPassCutoff = 22000f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLowPassFilter(float lpf) => lowPassCutoff = lpf;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour { public Animator animator; }
}

namespace Il2CppSLZ.Bonelab
{
    public class Arena_Bomb : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExplodeBomb() { }
    }
}
