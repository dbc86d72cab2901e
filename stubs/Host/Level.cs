// Stand-in for a game level: a floor and a wall, a prop whose surface is blood, the URP shaders,
// an Audio3dManager, one humanoid NPC (PuppetMaster, muscles, target skeleton, skinned body) and
// the player's rig (avatar, damage receivers, head). Everything is made of box colliders, and each
// skinned body mesh is the same boxes, so marks fit where the colliders are hit.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VRMK;
using UnityEngine;
using BodyPart = Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

namespace Host;

public sealed class Level
{
    public readonly record struct Part(string Name, HumanBodyBones Bone, Muscle.Group Group, BodyPart BodyPart, Vector3 Center, Vector3 Size);

    /// <summary>One humanoid layout, facing +z with its right side at +x, used for the NPC and the player.</summary>
    public static readonly Part[] Body =
    {
        new("hips", HumanBodyBones.Hips, Muscle.Group.Hips, BodyPart.Pelvis, new(0, 1f, 0), new(.34f, .2f, .22f)),
        new("chest", HumanBodyBones.Chest, Muscle.Group.Spine, BodyPart.Chest, new(0, 1.3f, 0), new(.36f, .4f, .22f)),
        new("head", HumanBodyBones.Head, Muscle.Group.Head, BodyPart.Head, new(0, 1.65f, 0), new(.2f, .24f, .22f)),
        new("left upper arm", HumanBodyBones.LeftUpperArm, Muscle.Group.Arm, BodyPart.ArmUpperLf, new(-.26f, 1.33f, 0), new(.1f, .3f, .1f)),
        new("left lower arm", HumanBodyBones.LeftLowerArm, Muscle.Group.Arm, BodyPart.ArmLowerLf, new(-.26f, 1.03f, 0), new(.09f, .3f, .09f)),
        new("left hand", HumanBodyBones.LeftHand, Muscle.Group.Hand, BodyPart.HandLf, new(-.26f, .8f, 0), new(.08f, .16f, .05f)),
        new("right upper arm", HumanBodyBones.RightUpperArm, Muscle.Group.Arm, BodyPart.ArmUpperRt, new(.26f, 1.33f, 0), new(.1f, .3f, .1f)),
        new("right lower arm", HumanBodyBones.RightLowerArm, Muscle.Group.Arm, BodyPart.ArmLowerRt, new(.26f, 1.03f, 0), new(.09f, .3f, .09f)),
        new("right hand", HumanBodyBones.RightHand, Muscle.Group.Hand, BodyPart.HandRt, new(.26f, .8f, 0), new(.08f, .16f, .05f)),
        new("left upper leg", HumanBodyBones.LeftUpperLeg, Muscle.Group.Leg, BodyPart.LegUpperLf, new(-.1f, .7f, 0), new(.14f, .4f, .14f)),
        new("left lower leg", HumanBodyBones.LeftLowerLeg, Muscle.Group.Leg, BodyPart.LegLowerLf, new(-.1f, .3f, 0), new(.11f, .4f, .11f)),
        new("left foot", HumanBodyBones.LeftFoot, Muscle.Group.Foot, BodyPart.FootLf, new(-.1f, .05f, .05f), new(.1f, .1f, .24f)),
        new("right upper leg", HumanBodyBones.RightUpperLeg, Muscle.Group.Leg, BodyPart.LegUpperRt, new(.1f, .7f, 0), new(.14f, .4f, .14f)),
        new("right lower leg", HumanBodyBones.RightLowerLeg, Muscle.Group.Leg, BodyPart.LegLowerRt, new(.1f, .3f, 0), new(.11f, .4f, .11f)),
        new("right foot", HumanBodyBones.RightFoot, Muscle.Group.Foot, BodyPart.FootRt, new(.1f, .05f, .05f), new(.1f, .1f, .24f)),
    };
    public static readonly string[] Shaders = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Particles/Unlit" };

    public readonly string Name;
    public BoxCollider Floor = null!, Wall = null!, Prop = null!;
    public PuppetMaster Puppet = null!;
    public BehaviourBaseNav Nav = null!;
    public RigManager Rig = null!;
    public Audio3dManager Audio = null!;
    public readonly Dictionary<BodyPart, PlayerDamageReceiver> Receivers = new();

    public Level(string name)
    {
        Name = name;
        // Unity's Shader has no public constructor, and Shader.Find gives null for a shader that
        // is not in the build; here any missing one is created from its name with new.
        foreach (var shader in Shaders) if (!Shader.Find(shader)) _ = new Shader(shader);
        Floor = Box("Floor", null, new(0, -.05f, 0), new(10, .1f, 10), "Concrete", false);
        Wall = Box("Wall", null, new(0, 1.5f, 3), new(10, 3, .2f), "Concrete", false);
        Prop = Box("Blood prop", null, new(2, .25f, 0), new(.5f, .5f, .5f), "Blood", true);
        Audio = new GameObject("Audio").AddComponent<Audio3dManager>();
        BuildNpc();
        BuildPlayer();
    }

    static BoxCollider Box(string name, Transform? parent, Vector3 position, Vector3 size, string surface, bool bleeds)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = surface, bleeds = bleeds };
        return box;
    }

    void BuildNpc()
    {
        var root = new GameObject("NPC").transform;
        var puppetGo = new GameObject("Puppet");
        puppetGo.transform.SetParent(root, false);
        Puppet = puppetGo.AddComponent<PuppetMaster>();
        Nav = puppetGo.AddComponent<BehaviourBaseNav>();
        Nav.puppetMaster = Puppet;
        Nav.health = new SubBehaviourHealth { behaviour = Nav, isOrganic = true };
        var target = new GameObject("Target").transform;
        target.SetParent(root, false);
        var animator = target.gameObject.AddComponent<Animator>();
        // Unity's Animator.isHuman is read-only and follows the Animator's avatar; here it is set
        // directly, and no avatar is given.
        animator.isHuman = true;
        var muscles = new Muscle[Body.Length];
        var bones = new Transform[Body.Length];
        for (var i = 0; i < Body.Length; i++)
        {
            var part = Body[i];
            var box = Box(part.Name, puppetGo.transform, part.Center, part.Size, "Blood", true);
            var broadcaster = box.gameObject.AddComponent<MuscleCollisionBroadcaster>();
            broadcaster.puppetMaster = Puppet;
            broadcaster.muscleIndex = i;
            bones[i] = Bone(part, target);
            // Unity's Animator has no way to assign a bone: it maps bones through its avatar and
            // only reads them with GetBoneTransform. Here each bone is set by hand.
            animator.SetBoneTransform(part.Bone, bones[i]);
            muscles[i] = new Muscle { transform = box.transform, target = bones[i], colliders = new Collider[] { box }, props = new Muscle.Props { group = part.Group } };
        }
        Puppet.muscles = muscles;
        Puppet.behaviours = new BehaviourBase[] { Nav };
        Puppet.targetAnimator = animator;
        Puppet.targetRoot = target;
        Puppet.initiated = true;
        Skin(target, bones);
    }

    void BuildPlayer()
    {
        var root = new GameObject("Player");
        root.transform.position = new(0, 0, 2);
        root.transform.rotation = Quaternion.Euler(0, 180, 0);
        Rig = root.AddComponent<RigManager>();
        var health = root.AddComponent<Player_Health>();
        var head = new GameObject("Head").transform;
        head.SetParent(root.transform, false);
        head.localPosition = new(0, 1.65f, .05f);
        Player.Head = head;
        var avatarGo = new GameObject("Avatar");
        avatarGo.transform.SetParent(root.transform, false);
        var avatar = avatarGo.AddComponent<Avatar>();
        avatar.animator = avatarGo.AddComponent<Animator>();
        avatar.animator.isHuman = true;
        Rig.avatar = avatar;
        var bones = new Transform[Body.Length];
        for (var i = 0; i < Body.Length; i++)
        {
            var part = Body[i];
            bones[i] = Bone(part, avatarGo.transform);
            avatar.animator.SetBoneTransform(part.Bone, bones[i]);
            var box = Box("Player " + part.Name, root.transform, part.Center, part.Size, "Blood", true);
            var receiver = box.gameObject.AddComponent<PlayerDamageReceiver>();
            receiver.bodyPart = part.BodyPart;
            receiver.health = health;
            Receivers[part.BodyPart] = receiver;
        }
        Skin(avatarGo.transform, bones);
    }

    static Transform Bone(Part part, Transform parent)
    {
        var bone = new GameObject(part.Bone.ToString()).transform;
        bone.SetParent(parent, false);
        bone.localPosition = part.Center;
        return bone;
    }

    /// <summary>A skinned body whose mesh is every part's box, in the body root's space (4 vertices a face).</summary>
    static void Skin(Transform parent, Transform[] bones)
    {
        var go = new GameObject("Body");
        go.transform.SetParent(parent, false);
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var part in Body)
            foreach (var axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var u = Mathf.Abs(axis.y) > .5f ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(axis, u);
                var half = part.Size * .5f;
                Vector3 Scale(Vector3 d) => new(d.x * half.x, d.y * half.y, d.z * half.z);
                var start = vertices.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    vertices.Add(part.Center + Scale(axis + u * a + v * b));
                    normals.Add(axis);
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        var renderer = go.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = new Mesh { name = "Body", vertices = vertices.ToArray(), normals = normals.ToArray(), triangles = triangles.ToArray() };
        renderer.bones = bones;
        renderer.rootBone = bones[0];
    }

    public Muscle MuscleNamed(string name) => Puppet.muscles[Array.FindIndex(Body, p => p.Name == name)];
}
