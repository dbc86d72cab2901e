/*
 * Builds small mesh patches that follow the deforming surface of skinned characters where they
 * were shot or struck. Hits are stored relative to an anchor transform and queued, and each Update
 * fits at most one queued request. To fit it, the code picks nearby skinned renderers, bakes each
 * one into a world-space Pose, raycasts from both sides of the surface (falling back to the
 * nearest triangle), and builds a patch around the winning triangle. A Pose is shared by every
 * Mark on the same renderer and bumps its Revision only when bones, transform or blend weights
 * change, so marks refit only then. Lifetimes are checked every 0.2 s, and Poses are dropped once
 * no mark uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crimson.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Vector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace Crimson;

internal sealed class BulletWounds
{
    /// <summary>
    /// Point and Normal are held in Anchor's local space, so a hit that waits in the queue (up to 2
    /// s) still lands on the moved limb. Created is the Time.time at enqueue and drives expiry,
    /// lifetime fade and duplicate detection.
    /// </summary>
    private sealed record Request(GameObject Owner,Transform Root,Transform Anchor,RigManager Rig,UnityEngine.Vector3 Point,UnityEngine.Vector3 Normal,int Seed,BloodKind Kind,CharacterMarkStyle Style,bool Exit,float Created);

    /// <summary>
    /// Caches the deformed mesh of one skinned renderer in world space, together with the inverse
    /// transform that maps results back to the renderer's local space.
    /// </summary>
    private sealed class Pose
    {
        internal readonly SkinnedMeshRenderer Source;
        internal readonly Mesh Original;
        internal readonly Transform[] Bones;
        /// <summary>
        /// The last seen bone matrices, blend weights and renderer matrix are compared on every
        /// refresh to decide whether a rebake is needed.
        /// </summary>
        private readonly Matrix4x4[] _bones;
        private readonly float[] _blend;
        private Matrix4x4 _world;
        internal Matrix4x4 Inverse;
        /// <summary>
        /// Revision 0 means never baked. Every rebake increments it, and marks compare against it
        /// to skip refits.
        /// </summary>
        internal int Revision;
        internal readonly Mesh Snapshot=new();
        internal Vector3[] World=Array.Empty<Vector3>(),WorldNormals=Array.Empty<Vector3>();
        internal int[] Indices=Array.Empty<int>();
        internal int Frame=-1;
        /// <summary>
        /// The blend weights start as NaN, and NaN never equals a real weight, so the first Refresh
        /// always sees a change.
        /// </summary>
        internal Pose(SkinnedMeshRenderer source){Source=source;Original=source.sharedMesh;Bones=source.bones.ToArray();_bones=new Matrix4x4[Bones.Length];_blend=new float[Original.blendShapeCount];Array.Fill(_blend,float.NaN);}
        internal void Refresh()
        {
            // Create and the Update loop may both refresh the same pose in one frame, and this
            // guard keeps the bake to one per frame.
            if(Frame==Time.frameCount)return;
            var current=Matrix(Source.transform.localToWorldMatrix);
            bool changed=Revision==0||current!=_world;
            // Destroyed bones fail the Unity bool test and keep their last stored matrix.
            for(int i=0;i<Bones.Length;i++)if(Bones[i]){var b=Matrix(Bones[i].localToWorldMatrix);changed|=_bones[i]!=b;_bones[i]=b;}
            for(int i=0;i<_blend.Length;i++){float v=Source.GetBlendShapeWeight(i);changed|=_blend[i]!=v;_blend[i]=v;}
            if(changed)
            {
                Source.BakeMesh(Snapshot,false);
                var vertices=Snapshot.vertices;
                // The arrays are reallocated only when the vertex count changes and are reused
                // otherwise.
                if(World.Length!=vertices.Length){World=new Vector3[vertices.Length];WorldNormals=new Vector3[vertices.Length];}
                // A singular matrix, such as one with zero scale, throws. In Update this drops
                // every mark on the pose.
                if(!Matrix4x4.Invert(current,out Inverse))throw new InvalidOperationException("Singular wound source transform");
                // Triangles are read only on the first bake. A swapped sharedMesh is caught
                // elsewhere by comparing it with Original.
                if(Revision==0)Indices=Snapshot.triangles.ToArray();
                for(int i=0;i<World.Length;i++)World[i]=Vector3.Transform(NetworkEffects.ToNumerics(vertices[i]),current);
                var normals=Snapshot.normals;
                if(normals.Length==World.Length)
                {
                    // Matrices here are row-vector System.Numerics matrices, so the transpose of
                    // the inverse is the inverse-transpose that keeps normals perpendicular under
                    // non-uniform scale.
                    var normalTransform=Matrix4x4.Transpose(Inverse);
                    for(int i=0;i<WorldNormals.Length;i++){var n=Vector3.TransformNormal(NetworkEffects.ToNumerics(normals[i]),normalTransform);WorldNormals[i]=n.LengthSquared()>1e-12f?Vector3.Normalize(n):Vector3.Zero;}
                }
                else
                {
                    Array.Clear(WorldNormals);
                    // When the baked normals are missing, each triangle adds its unnormalized
                    // cross product to its three vertices. Larger triangles therefore weigh more,
                    // and degenerate ones add nothing.
                    for(int i=0;i+2<Indices.Length;i+=3){int a=Indices[i],b=Indices[i+1],c=Indices[i+2];var n=Vector3.Cross(World[b]-World[a],World[c]-World[a]);if(n.LengthSquared()<1e-14f)continue;WorldNormals[a]+=n;WorldNormals[b]+=n;WorldNormals[c]+=n;}
                    // A vertex touched only by degenerate triangles stays zero, and Mark.Refit
                    // then replaces it with the anchor normal.
                    for(int i=0;i<WorldNormals.Length;i++)if(WorldNormals[i].LengthSquared()>1e-12f)WorldNormals[i]=Vector3.Normalize(WorldNormals[i]);
                }
                // The matrix is stored and the revision bumped only on change, so a still pose
                // leaves every mark untouched.
                _world=current;Revision++;
            }
            Frame=Time.frameCount;
        }
        /// <summary>
        /// Maps a world normal into renderer space. The transpose of the world matrix is the
        /// inverse-transpose of the world-to-local map. Falls back to UnitY when the result is
        /// zero.
        /// </summary>
        internal Vector3 ToLocalNormal(Vector3 worldNormal)
        {var n=Vector3.TransformNormal(worldNormal,Matrix4x4.Transpose(_world));return n.LengthSquared()>1e-12f?Vector3.Normalize(n):Vector3.UnitY;}
        internal void Dispose(){if(Snapshot)UnityEngine.Object.Destroy(Snapshot);}
    }

    /// <summary>
    /// One fitted patch. Binding ties each patch vertex to pose triangles, Go is parented to the
    /// source renderer, and Vertices and Normals are reused buffers pushed into Mesh.
    /// </summary>
    private sealed class Mark
    {
        internal Request Request;
        internal Pose Pose;
        internal WoundVertex[] Binding;
        internal UnityEngine.Vector3[] Vertices,Normals;
        internal Mesh Mesh;
        internal GameObject Go;
        internal MeshRenderer Renderer;
        internal MaterialPropertyBlock Properties=new();
        /// <summary>
        /// LocalCenter is in renderer space and is used for duplicate detection. SurfaceNormalLocal
        /// is in anchor space and gives a live reference direction.
        /// </summary>
        internal Vector3 LocalCenter;
        internal UnityEngine.Vector3 SurfaceNormalLocal;
        internal int Revision;
        internal void Refit()
        {
            // A new mark has Revision 0 while a refreshed pose is at least 1, so the first Refit
            // always runs.
            if(Revision==Pose.Revision)return;
            var liveAnchorNormal=Request.Anchor?NetworkEffects.ToNumerics(Request.Anchor.TransformDirection(SurfaceNormalLocal).normalized):Vector3.UnitY;
            for(int i=0;i<Binding.Length;i++)
            {
                Vector3 n=Binding[i].Normal(Pose.World,Pose.WorldNormals);
                float align=Vector3.Dot(n,liveAnchorNormal);
                // Normals that nearly cross the anchor normal are replaced, and opposing ones are
                // flipped. For example, align 0.1 takes the anchor normal and align -0.8 negates
                // n, so no vertex is pushed into the body.
                if(n.LengthSquared()<1e-8f||MathF.Abs(align)<.25f)n=liveAnchorNormal;else if(align<0)n=-n;
                // Bullet vertices are lifted by a per-UV height from BulletMark. Bruises sit only
                // the Clearance of 0.001 above the surface.
                float height=Request.Style==CharacterMarkStyle.Bullet?BulletMark.Height(Binding[i].UV,Request.Exit):0;
                var p=Binding[i].Position(Pose.World)+n*(Clearance+height);
                // Go is a child of the renderer at identity local pose, so renderer-local
                // coordinates are also the patch's mesh coordinates.
                Vertices[i]=NetworkEffects.ToUnity(Vector3.Transform(p,Pose.Inverse));Normals[i]=NetworkEffects.ToUnity(Pose.ToLocalNormal(n));
            }
            // Bounds are recomputed because the vertices move every refit, and stale bounds would
            // misplace culling.
            Mesh.vertices=Vertices;Mesh.normals=Normals;Mesh.RecalculateBounds();Revision=Pose.Revision;
        }
        /// <summary>
        /// Materials are shared through _materials and are not destroyed here.
        /// </summary>
        internal void Dispose(){if(Go)UnityEngine.Object.Destroy(Go);if(Mesh)UnityEngine.Object.Destroy(Mesh);}
    }

    private readonly Queue<Request> _pending=new();
    private readonly List<Mark> _marks=new();
    /// <summary>
    /// Keyed by the renderer's instance ID, and holds only poses that at least one mark uses.
    /// </summary>
    private readonly Dictionary<int,Pose> _poses=new();
    private float _nextCleanup;
    /// <summary>
    /// This budget limits only the creation of new poses. Poses already stored are always reused.
    /// </summary>
    private const int MaxLiveSources=16,MaxLiveVertices=360_000;
    private const float Clearance=.001f;
    /// <summary>
    /// The variant is seed&amp;7, so each style, kind and exit combination has at most eight
    /// generated textures.
    /// </summary>
    private readonly Dictionary<(CharacterMarkStyle Style,BloodKind,int Variant,bool Exit),(Texture2D,Material)> _materials=new();
    internal string LastResult{get;private set;}="no marks requested";
    internal int Count=>_marks.Count;
    /// <summary>
    /// These counts scan every mark on each read.
    /// </summary>
    internal int BulletCount=>_marks.Count(m=>m.Request.Style==CharacterMarkStyle.Bullet);
    internal int BruiseCount=>_marks.Count(m=>m.Request.Style==CharacterMarkStyle.Bruise);
    internal int BulletRequests{get;private set;}
    internal int BruiseRequests{get;private set;}
    internal int SourceCandidates{get;private set;}
    internal int SurfaceMisses{get;private set;}
    internal int EmptyPatches{get;private set;}
    internal int Skipped{get;private set;}

    /// <summary>
    /// The exit wound uses the shot direction as its normal. Requests are counted even while the
    /// feature is disabled.
    /// </summary>
    internal void Hit(GameObject owner,Transform root,Transform anchor,RigManager rig,UnityEngine.Vector3 point,UnityEngine.Vector3 normal,UnityEngine.Vector3 direction,UnityEngine.Vector3? exit,int seed,BloodKind kind)
    {
        if(!owner||!root||!anchor)return;
        BulletRequests++;
        if(!Settings.BulletHoles.Value){LastResult="bullet wounds disabled";return;}
        Enqueue(owner,root,anchor,rig,point,normal,seed,kind,CharacterMarkStyle.Bullet,false);
        // The exit is queued after the entry, so when the queue holds 47 the entry fits and the
        // exit is skipped.
        if(exit.HasValue)Enqueue(owner,root,anchor,rig,exit.Value,direction,seed,kind,CharacterMarkStyle.Bullet,true);
    }

    internal void BruiseHit(GameObject owner,Transform root,Transform anchor,RigManager rig,UnityEngine.Vector3 point,UnityEngine.Vector3 normal,int seed)
    {
        if(!owner||!root||!anchor)return;
        BruiseRequests++;
        if(!Settings.Bruises.Value){LastResult="bruises disabled";return;}
        Enqueue(owner,root,anchor,rig,point,normal,seed,BloodKind.Red,CharacterMarkStyle.Bruise,false);
    }

    private void Enqueue(GameObject owner,Transform root,Transform anchor,RigManager rig,UnityEngine.Vector3 point,UnityEngine.Vector3 normal,int seed,BloodKind kind,CharacterMarkStyle style,bool exit)
    {
        if(_pending.Count>=48){Skipped++;LastResult="mark queue full";return;}
        // A normal with sqrMagnitude below 0.001, which is a length under about 0.032, is rejected
        // along with non-finite values.
        if(!FaceSurface.Finite(NetworkEffects.ToNumerics(point))||!FaceSurface.Finite(NetworkEffects.ToNumerics(normal))||normal.sqrMagnitude<.001f){Skipped++;LastResult="invalid hit point or normal";return;}
        _pending.Enqueue(new(owner,root,anchor,rig,anchor.InverseTransformPoint(point),anchor.InverseTransformDirection(normal),seed,kind,style,exit,Time.time));
        LastResult=style==CharacterMarkStyle.Bruise?"bruise queued":"bullet mark queued";
    }

    /// <summary>
    /// Requests without a rig need only live, active objects. Player requests also need the rig's
    /// avatar to still be the stored root and player blood to be enabled.
    /// </summary>
    private static bool Alive(Request r)=>r.Owner&&r.Owner.activeInHierarchy&&r.Root&&r.Anchor&&r.Root.gameObject.activeInHierarchy&&(r.Rig==null||(r.Rig&&r.Rig.avatar&&r.Rig.avatar.transform==r.Root&&Settings.PlayerBlood.Value));

    internal void Update()
    {
        // Clear also destroys the cached materials, which are regenerated on demand.
        if(!Settings.Blood.Value||!Settings.Enabled.Value){if(_marks.Count>0||_pending.Count>0)Clear();return;}
        ClearDisabled();
        if(Time.time>=_nextCleanup)
        {
            _nextCleanup=Time.time+.2f;
            // Bruises live at most 90 s. With Lifetime 120, a bruise aged 86 s has life 4 and
            // alpha 0.5, because the fade covers the last 8 s. Marks whose owner is gone, whose
            // source was destroyed or whose mesh was swapped are removed. The color goes to both
            // _BaseColor and _Color so either shader property name takes effect.
            for(int i=_marks.Count-1;i>=0;i--){var m=_marks[i];float life=(m.Request.Style==CharacterMarkStyle.Bruise?MathF.Min(Settings.Lifetime.Value,90):Settings.Lifetime.Value)-(Time.time-m.Request.Created);if(!Alive(m.Request)||!m.Go||!m.Pose.Source||m.Pose.Source.sharedMesh!=m.Pose.Original||life<=0){m.Dispose();_marks.RemoveAt(i);continue;}var color=new Color(1,1,1,Mathf.Clamp01(life/8));m.Properties.SetColor("_BaseColor",color);m.Properties.SetColor("_Color",color);m.Renderer.SetPropertyBlock(m.Properties);}
            PrunePoses();
        }
        foreach(var pose in _poses.Values.ToArray())
        {
            try
            {
                // Inactive or swapped sources are not refit. Their marks freeze until the cleanup
                // pass decides their fate.
                if(!pose.Source||!pose.Source.gameObject.activeInHierarchy||pose.Source.sharedMesh!=pose.Original)continue;
                pose.Refresh();
                // Each patch is shown only while its source renderer is enabled.
                foreach(var m in _marks)if(ReferenceEquals(m.Pose,pose)){m.Refit();m.Renderer.enabled=pose.Source.enabled;}
            }
            catch(Exception e)
            {
                // A failing pose loses all its marks, and the pose itself goes at the next
                // PrunePoses.
                for(int i=_marks.Count-1;i>=0;i--)if(ReferenceEquals(_marks[i].Pose,pose)){_marks[i].Dispose();_marks.RemoveAt(i);}
                CrimsonMod.Report("bullet wound pose update",e);
            }
        }
        if(_pending.Count==0)return;
        // Only one request is fitted per frame, which spreads the cost of raycasting whole meshes.
        var request=_pending.Dequeue();
        if(!Alive(request)||Time.time-request.Created>2){LastResult="request expired or owner unavailable";return;}
        // Caps are 192 marks in total and 24 per owner per style.
        if(_marks.Count>=BulletMark.MaxMarks||_marks.Count(m=>m.Request.Owner==request.Owner&&m.Request.Style==request.Style)>=BulletMark.PerActor){Skipped++;LastResult="mark limit reached";return;}
        try{if(!Create(request))Skipped++;}
        catch(Exception e){Skipped++;LastResult="fitting error: "+e.GetType().Name;CrimsonMod.Report("bullet wound fitting",e);}
    }

    private static bool Enabled(CharacterMarkStyle style)=>style==CharacterMarkStyle.Bullet?Settings.BulletHoles.Value:Settings.Bruises.Value;
    private void ClearDisabled()
    {
        for(int i=_marks.Count-1;i>=0;i--)if(!Enabled(_marks[i].Request.Style)){_marks[i].Dispose();_marks.RemoveAt(i);}
        if(_pending.Count==0)return;
        // The queue is rebuilt with only the enabled styles and keeps its order.
        var keep=_pending.Where(r=>Enabled(r.Style)).ToArray();
        _pending.Clear();foreach(var r in keep)_pending.Enqueue(r);
        PrunePoses();
    }

    private readonly record struct SkinCandidate(SkinnedMeshRenderer Renderer,bool Related,float Distance);

    /// <summary>
    /// Each start transform and up to two of its ancestors become search scopes, deduplicated by
    /// instance ID, so renderers anywhere under a nearby parent are considered.
    /// </summary>
    private static IEnumerable<SkinnedMeshRenderer> Sources(Request request,UnityEngine.Vector3 point)
    {
        var scopes=new List<Transform>();
        var seenScopes=new HashSet<int>();
        void Add(Transform start)
        {for(int level=0;start&&level<3;level++,start=start.parent)if(seenScopes.Add(start.GetInstanceID()))scopes.Add(start);}
        Add(request.Root);Add(request.Owner.transform);Add(request.Anchor);
        var rig=request.Rig;
        if(rig!=null&&rig)
        {var avatar=rig.avatar;if(avatar)Add(avatar.transform);}
        // A bone counts as related when it is the anchor, lies below it or lies above it.
        bool Related(Transform b)=>b&&(b==request.Anchor||b.IsChildOf(request.Anchor)||request.Anchor.IsChildOf(b));
        var candidates=new Dictionary<int,SkinCandidate>();
        foreach(var scope in scopes)
        foreach(var r in scope.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Disabled renderers, renderers without a mesh and meshes over 220000 vertices are
            // skipped.
            if(!r||!r.enabled||!r.sharedMesh||r.sharedMesh.vertexCount>220000)continue;
            int id=r.GetInstanceID();
            if(candidates.ContainsKey(id))continue;
            bool sharesSkeleton=r.bones.Any(Related);
            var root=r.rootBone;
            sharesSkeleton|=(bool)root&&(root==request.Anchor||root.IsChildOf(request.Anchor)||request.Anchor.IsChildOf(root));
            // Distance is the squared distance from the hit to the renderer bounds, which is 0
            // inside them. The 0.0036 bonus equals 0.06², so a related renderer at 0.004 scores
            // 0.0004 and sorts before an unrelated one at 0.001.
            candidates.Add(id,new(r,sharesSkeleton,r.bounds.SqrDistance(point)));
        }
        // Prefer the nearest skinned object; one on the anchor's skeleton gets a small distance bonus and wins ties.
        return candidates.Values.OrderBy(c=>c.Distance-(c.Related?.0036f:0)).ThenByDescending(c=>c.Related).Select(c=>c.Renderer);
    }

    /// <summary>
    /// Finds the point of triangle abc closest to p by testing in turn the regions of vertex a,
    /// vertex b, edge ab, vertex c, edge ac and edge bc, then the interior through barycentric
    /// weights. Degenerate denominators fall back to a vertex.
    /// </summary>
    private static Vector3 ClosestPoint(Vector3 p,Vector3 a,Vector3 b,Vector3 c)
    {
        var ab=b-a;var ac=c-a;var ap=p-a;
        float d1=Vector3.Dot(ab,ap);float d2=Vector3.Dot(ac,ap);
        if(d1<=0&&d2<=0)return a;
        var bp=p-b;float d3=Vector3.Dot(ab,bp);float d4=Vector3.Dot(ac,bp);
        if(d3>=0&&d4<=d3)return b;
        float vc=d1*d4-d3*d2;
        if(vc<=0&&d1>=0&&d3<=0){float d=d1-d3;return d>1e-12f?a+ab*(d1/d):a;}
        var cp=p-c;float d5=Vector3.Dot(ab,cp);float d6=Vector3.Dot(ac,cp);
        if(d6>=0&&d5<=d6)return c;
        float vb=d5*d2-d1*d6;
        if(vb<=0&&d2>=0&&d6<=0){float d=d2-d6;return d>1e-12f?a+ac*(d2/d):a;}
        float va=d3*d6-d5*d4;
        if(va<=0&&(d4-d3)>=0&&(d5-d6)>=0){float d=(d4-d3)+(d5-d6);return d>1e-12f?b+(c-b)*((d4-d3)/d):b;}
        float denom=va+vb+vc;if(MathF.Abs(denom)<1e-12f)return a;
        float invDenom=1/denom;return a+ab*(vb*invDenom)+ac*(vc*invDenom);
    }

    /// <summary>
    /// Brute force over all triangles. Starting best at maxDistance² rejects anything farther away,
    /// degenerate triangles are skipped, and each normal is flipped to agree with expectedNormal.
    /// </summary>
    private static bool NearestSurface(FaceTriangle[] faces,Vector3 point,Vector3 expectedNormal,float maxDistance,out Vector3 hitPoint,out Vector3 hitNormal,out int triangle)
    {
        float best=maxDistance*maxDistance;hitNormal=hitPoint=default;triangle=-1;
        for(int i=0;i<faces.Length;i++)
        {
            var f=faces[i];var natural=Vector3.Cross(f.B-f.A,f.C-f.A);
            if(natural.LengthSquared()<1e-14f)continue;
            var p=ClosestPoint(point,f.A,f.B,f.C);var d=Vector3.DistanceSquared(point,p);
            if(d>=best)continue;
            var n=Vector3.Normalize(natural);
            if(Vector3.Dot(n,expectedNormal)<0)n=-n;
            best=d;hitPoint=p;hitNormal=n;triangle=i;
        }
        return triangle>=0;
    }

    /// <summary>
    /// Returns false when no surface or patch is found. It returns true when a mark was made or
    /// when a near-identical one already exists.
    /// </summary>
    private bool Create(Request request)
    {
        var centerWorld=request.Anchor.TransformPoint(request.Point);
        var normalWorld=request.Anchor.TransformDirection(request.Normal).normalized;
        // The rays start 0.12 outside the surface and travel 0.24, so they cover 0.12 on either
        // side of the hit.
        var origin=NetworkEffects.ToNumerics(centerWorld+normalWorld*.12f);
        var rayDirection=NetworkEffects.ToNumerics(-normalWorld);
        Pose? best=null;
        Vector3 center=default;Vector3 centerNormal=default;float bestDistance=float.MaxValue;int bestTriangle=-1;
        var createdPoses=new List<Pose>();
        try
        {
            int sources=0;
            foreach(var renderer in Sources(request,centerWorld))
            {
                // Renderers whose bounds lie more than 0.5 from the hit (0.25 squared) are
                // ignored, and at most 24 are examined.
                if(renderer.bounds.SqrDistance(centerWorld)>.25f)continue;
                if(++sources>24)break;
                SourceCandidates++;
                if(!_poses.TryGetValue(renderer.GetInstanceID(),out var pose))
                {
                    // Reuse live copies, but refuse a brand-new source beyond a small memory budget.
                    if(_poses.Count>=MaxLiveSources)continue;
                    // For example, with 300000 vertices already live, a new 70000-vertex mesh
                    // gives 370000, which exceeds 360000, so it is skipped. Poses created in this
                    // call are not in _poses yet and are not counted.
                    if(_poses.Values.Sum(p=>p.World.Length)+renderer.sharedMesh.vertexCount>MaxLiveVertices)continue;
                    pose=new(renderer);createdPoses.Add(pose);
                }
                pose.Refresh();
                var faces=new FaceTriangle[pose.Indices.Length/3];
                // The triangle list is rebuilt from the freshly baked world positions for each
                // candidate.
                for(int i=0;i<faces.Length;i++)faces[i]=new(pose.World[pose.Indices[i*3]],pose.World[pose.Indices[i*3+1]],pose.World[pose.Indices[i*3+2]]);
                bool hit=FaceSurface.Raycast(faces,origin,rayDirection,.24f,out var exactPoint,out var exactNormal,out int exactTriangle);
                float exactDistance=hit?Vector3.DistanceSquared(NetworkEffects.ToNumerics(centerWorld),exactPoint):float.MaxValue;
                // Probe both sides of the surface: entry wounds are reached from outside, exit wounds from inside.
                var reversedOrigin=NetworkEffects.ToNumerics(centerWorld-normalWorld*.12f);
                if(FaceSurface.Raycast(faces,reversedOrigin,NetworkEffects.ToNumerics(normalWorld),.24f,out var reversedPoint,out var reversedNormal,out int reversedTriangle))
                {float d=Vector3.DistanceSquared(NetworkEffects.ToNumerics(centerWorld),reversedPoint);if(!hit||d<exactDistance){hit=true;exactPoint=reversedPoint;exactNormal=reversedNormal;exactTriangle=reversedTriangle;exactDistance=d;}}
                // With no hit, or a hit farther than 0.18 (0.0324 = 0.18²), the nearest-triangle
                // search within 0.18 is tried. Its result replaces the hit only when it is closer.
                if(!hit||exactDistance>.03240f)
                if(NearestSurface(faces,NetworkEffects.ToNumerics(centerWorld),NetworkEffects.ToNumerics(normalWorld),.18f,out var nearest,out var nearestNormal,out int nearestTriangle))
                {float d=Vector3.DistanceSquared(NetworkEffects.ToNumerics(centerWorld),nearest);if(!hit||d<exactDistance){hit=true;exactPoint=nearest;exactNormal=nearestNormal;exactTriangle=nearestTriangle;exactDistance=d;}}
                // Only a strictly closer surface replaces the current winner across renderers.
                if(!hit||exactDistance>=bestDistance)continue;
                bestDistance=exactDistance;best=pose;center=exactPoint;centerNormal=exactNormal;bestTriangle=exactTriangle;
            }
            if(best==null){SurfaceMisses++;LastResult="no matching skin surface near hit";return false;}
            var frame=request.Style==CharacterMarkStyle.Bruise
                ?BruiseMark.Frame(center,centerNormal,request.Seed)
                :BulletMark.Frame(center,centerNormal,request.Seed,request.Exit);
            // The patch is built on the winning pose's world data around the triangle that was
            // hit.
            var binding=WoundPatch.Build(best.World,best.Indices,bestTriangle,frame);
            if(binding.Length==0){EmptyPatches++;LastResult="surface found but mark patch was empty";return false;}
            var localCenter=Vector3.Transform(center,best.Inverse);
            // A mark of the same style and side on the same pose, made within 0.08 s and within 2
            // mm (0.000004 = 0.002²), counts as this one. Success is reported without creating a
            // second mark.
            if(_marks.Any(m=>ReferenceEquals(m.Pose,best)&&m.Request.Style==request.Style&&m.Request.Exit==request.Exit&&Time.time-m.Request.Created<.08f&&Vector3.DistanceSquared(m.LocalCenter,localCenter)<.000004f))return true;
            // Marked dynamic because Refit rewrites the vertices whenever the pose changes.
            var mesh=new Mesh{name="Crimson fitted bullet wound"};mesh.MarkDynamic();
            GameObject? go=null;
            try
            {
                var verts=new UnityEngine.Vector3[binding.Length];
                mesh.vertices=verts;mesh.uv=binding.Select(b=>new Vector2(b.UV.X,b.UV.Y)).ToArray();
                // The indices follow the binding order, so every three consecutive binding entries
                // form one triangle with unshared vertices.
                mesh.triangles=Enumerable.Range(0,binding.Length).ToArray();
                // Parenting with worldPositionStays false leaves the child at identity local pose
                // under the renderer.
                go=new GameObject("Crimson bullet wound");go.layer=best.Source.gameObject.layer;go.transform.SetParent(best.Source.transform,false);
                go.AddComponent<MeshFilter>().sharedMesh=mesh;
                var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=Material(request.Style,request.Kind,request.Seed&7,request.Exit);renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=true;
                var normal=NetworkEffects.ToUnity(centerNormal).normalized;
                var mark=new Mark{Request=request,Pose=best,Binding=binding,Vertices=verts,Normals=new UnityEngine.Vector3[verts.Length],Mesh=mesh,Go=go,Renderer=renderer,LocalCenter=localCenter,SurfaceNormalLocal=request.Anchor.InverseTransformDirection(normal).normalized};
                // Refit fills the zeroed vertices and the normals before the mark is first drawn.
                mark.Refit();_marks.Add(mark);LastResult=request.Style==CharacterMarkStyle.Bruise?"bruise created":"bullet mark created";
                if(!_poses.ContainsKey(best.Source.GetInstanceID()))
                {
                    // Only now is a new pose stored. Removing it from createdPoses stops the
                    // finally block from destroying its snapshot.
                    _poses.Add(best.Source.GetInstanceID(),best);
                    createdPoses.Remove(best);
                }
                return true;
            }
            catch{if(go)UnityEngine.Object.Destroy(go);UnityEngine.Object.Destroy(mesh);throw;}
        }
        finally{foreach(var p in createdPoses)p.Dispose();}
    }

    private Material Material(CharacterMarkStyle style,BloodKind kind,int variant,bool exit)
    {
        if(_materials.TryGetValue((style,kind,variant,exit),out var m))return m.Item2;
        var colors=new Color32[BulletMark.TextureSize*BulletMark.TextureSize];
        // Sampling at x/127 and y/127 puts the outer texels exactly at 0 and 1 on each axis.
        for(int y=0;y<BulletMark.TextureSize;y++)for(int x=0;x<BulletMark.TextureSize;x++){
            var sample=style==CharacterMarkStyle.Bruise?BruiseMark.Sample(x/127f,y/127f,variant):BulletMark.Sample(x/127f,y/127f,variant,kind,exit);
            colors[y*BulletMark.TextureSize+x]=new((byte)(255*sample.Red),(byte)(255*sample.Green),(byte)(255*sample.Blue),(byte)(255*sample.Alpha));}
        var tex=new Texture2D(BulletMark.TextureSize,BulletMark.TextureSize,TextureFormat.RGBA32,false){name=style==CharacterMarkStyle.Bruise?"Crimson bruise":"Crimson puncture",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
        tex.SetPixels32(colors);tex.Apply(false,false);
        // A render queue of 3002 draws after Unity's default transparent queue of 3000. Smoothness
        // is set under both common property names.
        var mat=BloodMaterial.Create(tex,false);mat.name=style==CharacterMarkStyle.Bruise?"Crimson bruise overlay":"Crimson bullet wound";mat.renderQueue=3002;float smooth=style==CharacterMarkStyle.Bullet?.28f:.04f;BloodMaterial.Set(mat,"_Smoothness",smooth);BloodMaterial.Set(mat,"_Glossiness",smooth);
        _materials.Add((style,kind,variant,exit),(tex,mat));return mat;
    }

    /// <summary>
    /// Unity matrices act on column vectors, while System.Numerics uses row vectors. Passing
    /// Unity's columns as rows transposes the matrix, so translation lands in M41 to M43.
    /// </summary>
    private static Matrix4x4 Matrix(UnityEngine.Matrix4x4 m)=>new(m.m00,m.m10,m.m20,m.m30,m.m01,m.m11,m.m21,m.m31,m.m02,m.m12,m.m22,m.m32,m.m03,m.m13,m.m23,m.m33);
    private void PrunePoses()
    {
        // Drops and disposes every pose no mark references, which also frees room in the source
        // and vertex budgets.
        foreach(var pair in _poses.ToArray())if(!_marks.Any(m=>ReferenceEquals(m.Pose,pair.Value))){pair.Value.Dispose();_poses.Remove(pair.Key);}
    }
    internal void RemoveOwner(GameObject owner){for(int i=_marks.Count-1;i>=0;i--)if(_marks[i].Request.Owner==owner){_marks[i].Dispose();_marks.RemoveAt(i);}var k=_pending.Where(r=>r.Owner!=owner).ToArray();_pending.Clear();foreach(var r in k)_pending.Enqueue(r);PrunePoses();}
    /// <summary>
    /// Every mark and request that carries a rig counts as a player's and is removed.
    /// </summary>
    internal void ClearPlayers(){for(int i=_marks.Count-1;i>=0;i--)if(_marks[i].Request.Rig!=null){_marks[i].Dispose();_marks.RemoveAt(i);}var k=_pending.Where(r=>r.Rig==null).ToArray();_pending.Clear();foreach(var r in k)_pending.Enqueue(r);PrunePoses();}
    internal void ClearBulletHoles()=>ClearStyle(CharacterMarkStyle.Bullet);
    internal void ClearBruises()=>ClearStyle(CharacterMarkStyle.Bruise);
    /// <summary>
    /// Also destroys that style's materials and textures, which Material regenerates on next use.
    /// </summary>
    private void ClearStyle(CharacterMarkStyle style)
    {for(int i=_marks.Count-1;i>=0;i--)if(_marks[i].Request.Style==style){_marks[i].Dispose();_marks.RemoveAt(i);}var k=_pending.Where(r=>r.Style!=style).ToArray();_pending.Clear();foreach(var r in k)_pending.Enqueue(r);
        foreach(var key in _materials.Keys.Where(k=>k.Style==style).ToArray()){var res=_materials[key];if(res.Item2)UnityEngine.Object.Destroy(res.Item2);if(res.Item1)UnityEngine.Object.Destroy(res.Item1);_materials.Remove(key);}PrunePoses();}
    /// <summary>
    /// The counters and LastResult are left as they are.
    /// </summary>
    internal void Clear()
    {
        foreach(var m in _marks)m.Dispose();
        _marks.Clear();_pending.Clear();
        foreach(var pose in _poses.Values)pose.Dispose();
        _poses.Clear();
        foreach(var (tex,mat) in _materials.Values){if(mat)UnityEngine.Object.Destroy(mat);if(tex)UnityEngine.Object.Destroy(tex);}
        _materials.Clear();
    }
}
