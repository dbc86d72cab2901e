// Stand-in for UnityEngine's Transform (parent/child hierarchy with Unity's
// translation * rotation * scale chain) and Animator (humanoid bone lookup set up by the host).
namespace UnityEngine
{
    public sealed class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Matrix4x4 localToWorldMatrix => _parent ? _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => _parent ? _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = _parent ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        // Exact without skew, as Unity's.
        public Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t; t = t._parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            if (parent && parent.IsChildOf(this)) throw new InvalidOperationException("Cannot parent a transform under its own child.");
            Vector3 p = position, s = lossyScale; var r = rotation;
            Detach();
            _parent = parent ? parent : null;
            _parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = _parent ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? s.x / ps.x : s.x, ps.y != 0 ? s.y / ps.y : s.y, ps.z != 0 ? s.z / ps.z : s.z);
            }
        }
        internal void Detach() { _parent?.children.Remove(this); _parent = null; }
        internal override void Removed() => Detach();
    }

    /// <summary>
    /// Only part of Unity's HumanBodyBones is declared, at Unity's own numbers. Shoulders, toes,
    /// eyes, jaw, fingers and LastBone are absent, so casting one of those numbers gives a value
    /// with no name here.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftUpperArm = 13, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        // Settable by the host; a humanoid rig in Unity.
        public bool isHuman { get; set; }
        public Transform GetBoneTransform(HumanBodyBones bone) => isHuman && _bones.TryGetValue(bone, out var t) ? t : null;
        // Host-facing: maps a humanoid bone to a transform (null removes it).
        public void SetBoneTransform(HumanBodyBones bone, Transform t) { if (t is null) _bones.Remove(bone); else _bones[bone] = t; }
    }
}
