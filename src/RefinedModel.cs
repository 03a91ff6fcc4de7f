/*
 * Loads skinned creature models from a binary file beside the plugin assembly, builds a bone
 * hierarchy with skinned renderers for each instance, and poses the bones procedurally. TryCreate
 * fetches or loads one shared Asset per creature kind from a static cache, and the constructor
 * builds GameObjects under the given parent and raises that asset's user count. Each Animate call
 * resets every bone to rest and then sets rotations by bone name. Execution overwrites the arm
 * rotations and scales for kind 5, and the next Animate call resets them. Dispose destroys the
 * instance and frees the shared meshes, materials and textures once the last user is gone.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OddCompany
{
    internal sealed class RefinedModel : IDisposable
    {
        /// <summary>
        /// Shared parsed assets keyed by creature kind; an entry is removed when its user count
        /// drops to zero.
        /// </summary>
        static readonly Dictionary<int, Asset> Cache = new Dictionary<int, Asset>();
        /// <summary>
        /// Kinds whose load failure was already logged, so each kind warns at most once per
        /// process.
        /// </summary>
        static readonly HashSet<int> Warned = new HashSet<int>();
        readonly int kind;
        readonly Asset asset;
        readonly Transform model;
        readonly Transform[] bones;
        /// <summary>
        /// Bone lookup by name for Rotate and Execution; Load rejects duplicate names, so the Add
        /// calls here cannot collide.
        /// </summary>
        readonly Dictionary<string, Transform> named = new Dictionary<string, Transform>();
        bool disposed;
        /// <summary>
        /// Parsed skeleton and Unity objects shared by every instance of one kind, destroyed
        /// together.
        /// </summary>
        sealed class Asset
        {
            internal string[] Names;
            internal int[] Parents;
            /// <summary>
            /// Each bone's offset from its parent in parent space; Animate restores bones to these
            /// positions every frame.
            /// </summary>
            internal Vector3[] Rest;
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            internal readonly List<Material> Materials = new List<Material>();
            internal readonly List<Texture2D> Textures = new List<Texture2D>();
            /// <summary>
            /// Number of live RefinedModel instances using this asset; Dispose destroys the asset
            /// when it reaches zero.
            /// </summary>
            internal int Users;
            internal void Destroy()
            {
                foreach (var mesh in Meshes) Object.Destroy(mesh);
                foreach (var material in Materials) Object.Destroy(material);
                foreach (var texture in Textures) Object.Destroy(texture);
            }
        }
        /// <summary>
        /// Load guarantees every parent index is lower than its child's, so bones[data.Parents[i]]
        /// already exists when bone i is parented.
        /// </summary>
        RefinedModel(Transform parent, int creatureKind, Asset data)
        {
            kind = creatureKind;
            asset = data;
            model = new GameObject("Blender refined model").transform;
            model.SetParent(parent, false);
            bones = new Transform[data.Names.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = new GameObject(data.Names[i]).transform;
                bone.SetParent(data.Parents[i] < 0 ? model : bones[data.Parents[i]], false);
                bone.localPosition = data.Rest[i];
                bones[i] = bone;
                named.Add(data.Names[i], bone);
            }
            // One renderer per surface; Load adds a material before each mesh and discards the
            // whole asset on failure, so the Materials and Meshes indices line up.
            for (int i = 0; i < data.Meshes.Count; i++)
            {
                var surface = new GameObject("Skinned surface " + i);
                surface.transform.SetParent(model, false);
                var renderer = surface.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = data.Meshes[i];
                renderer.sharedMaterial = data.Materials[i];
                // All renderers share one bone array whose order matches the bone indices and
                // bindposes stored in the meshes.
                renderer.bones = bones;
                // Bone 0 is always a root, because its parent must be -1 to pass the parent < i
                // check in Load.
                renderer.rootBone = bones[0];
                renderer.quality = SkinQuality.Bone4;
                var boundary = data.Meshes[i].bounds;
                // Bounds.Expand grows the size by 2, one unit per side, so animated vertices stay
                // inside the fixed culling box; with updateWhenOffscreen off, the box is never
                // recomputed.
                boundary.Expand(2f);
                renderer.localBounds = boundary;
                renderer.updateWhenOffscreen = false;
            }
            // Counted only after every object is built.
            asset.Users++;
        }
        /// <summary>
        /// Returns null on any load or build failure, and the caller falls back to other visuals; a
        /// loaded asset is cached before the instance is built.
        /// </summary>
        internal static RefinedModel TryCreate(Transform parent, int kind)
        {
            try
            {
                if (!Cache.TryGetValue(kind, out var asset))
                {
                    asset = Load(kind);
                    Cache.Add(kind, asset);
                }
                return new RefinedModel(parent, kind, asset);
            }
            catch (Exception error)
            {
                if (Warned.Add(kind)) UnityEngine.Debug.LogWarning("Odd Company: using legacy visuals for " + Balance.Names[kind] + ". " + error.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads an Int32 count and rejects negatives or values above max, which bounds every
        /// allocation made from file data.
        /// </summary>
        static int Count(BinaryReader r, int max)
        {
            int value = r.ReadInt32();
            if (value < 0 || value > max) throw new InvalidDataException("Invalid model count");
            return value;
        }
        /// <summary>
        /// Rejects NaN and infinities so malformed files cannot feed bad transforms or vertices to
        /// Unity.
        /// </summary>
        static float Float(BinaryReader r)
        {
            float value = r.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Invalid model coordinate");
            return value;
        }
        /// <summary>
        /// C# evaluates arguments left to right, so x, y and z are read in file order.
        /// </summary>
        static Vector3 Vec(BinaryReader r) => new Vector3(Float(r), Float(r), Float(r));
        /// <summary>
        /// Strings are stored as an Int32 byte length (at most 4096) followed by UTF-8 bytes.
        /// </summary>
        static string String(BinaryReader r)
        {
            int size = Count(r, 4096);
            byte[] bytes = r.ReadBytes(size);
            // ReadBytes returns a shorter array at end of stream instead of throwing, so
            // truncation is detected here.
            if (bytes.Length != size) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// File layout: "OCM2" magic, bone count, bones (name, parent, rest offset), surface count,
        /// then per surface a material, vertices, skin weights and triangle indices, with nothing
        /// after. Unity objects created before a failure are destroyed and the exception is
        /// rethrown.
        /// </summary>
        static Asset Load(int kind)
        {
            // Models are found as "<kind>.ocm" in a Models folder next to the plugin DLL, e.g.
            // kind 3 reads Models/3.ocm.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(RefinedModel).Assembly.Location), "Models");
            var asset = new Asset();
            try
            {
                using (var r = new BinaryReader(File.OpenRead(Path.Combine(folder, kind + ".ocm"))))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "OCM2") throw new InvalidDataException("Unknown model format");
                    int bones = Count(r, 64);
                    if (bones == 0) throw new InvalidDataException("Empty skeleton");
                    asset.Names = new string[bones];
                    asset.Parents = new int[bones];
                    asset.Rest = new Vector3[bones];
                    var rawHead = new Vector3[bones];
                    var bindPose = new Matrix4x4[bones];
                    var seen = new HashSet<string>();
                    for (int i = 0; i < bones; i++)
                    {
                        asset.Names[i] = String(r);
                        if (!seen.Add(asset.Names[i])) throw new InvalidDataException("Duplicate bone");
                        int parent = r.ReadInt32();
                        // A parent of -1 or an earlier index keeps the bones in topological order,
                        // so no cycles are possible.
                        if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid skeleton parent");
                        asset.Parents[i] = parent;
                        asset.Rest[i] = Vec(r);
                        // Accumulates offsets into model-space head positions, e.g. parent head
                        // (0,1,0) plus child offset (0,0.5,0) gives (0,1.5,0).
                        rawHead[i] = asset.Rest[i] + (parent >= 0 ? rawHead[parent] : Vector3.zero);
                        // Bind pose is a plain translation by the negated head, which moves
                        // model-space vertices into the bone's local space; the skeleton carries
                        // no rest rotations.
                        bindPose[i] = Matrix4x4.Translate(-rawHead[i]);
                    }
                    int meshes = Count(r, 16);
                    if (meshes == 0) throw new InvalidDataException("Empty model");
                    for (int surface = 0; surface < meshes; surface++)
                    {
                        string name = String(r);
                        var color = new Color(Float(r), Float(r), Float(r), Float(r));
                        float roughness = Float(r), metallic = Float(r);
                        string texturePath = String(r);
                        // Only a bare file name is accepted, so the texture resolves inside the
                        // Models folder.
                        if (texturePath != Path.GetFileName(texturePath)) throw new InvalidDataException("Invalid texture path");
                        // Tries HDRP Lit, then Standard, then HDRP Unlit; whichever exists
                        // receives the properties below.
                        var sourceShader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("HDRP/Unlit");
                        if (sourceShader == null) throw new InvalidDataException("No compatible material shader");
                        var material = new Material(sourceShader);
                        asset.Materials.Add(material);
                        material.name = name;
                        // Color is written to every color property the chosen shader exposes.
                        foreach (string property in new[] { "_BaseColor", "_Color", "_UnlitColor" })
                            if (material.HasProperty(property)) material.SetColor(property, color);
                        // Roughness becomes smoothness, e.g. roughness 0.3 gives smoothness 0.7.
                        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 1f - roughness);
                        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
                        // An empty texture path means the surface uses its flat color only.
                        if (texturePath.Length > 0)
                        {
                            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                            // Registered before decoding so a failed decode still gets destroyed
                            // by the catch below.
                            asset.Textures.Add(texture);
                            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, texturePath)), false))
                                throw new InvalidDataException("Texture decode failed");
                            texture.name = texturePath;
                            texture.anisoLevel = 4;
                            foreach (string property in new[] { "_BaseColorMap", "_MainTex", "_UnlitColorMap" })
                                if (material.HasProperty(property)) material.SetTexture(property, texture);
                            material.EnableKeyword("_BASECOLORMAP");
                        }
                        // Caps of 250000 vertices and 750000 indices per surface.
                        int vertexCount = Count(r, 250000), indexCount = Count(r, 750000);
                        // Index count must be a positive multiple of 3 to form whole triangles.
                        if (vertexCount == 0 || indexCount == 0 || indexCount % 3 != 0) throw new InvalidDataException("Empty or invalid triangles");
                        var vertices = new Vector3[vertexCount];
                        var normals = new Vector3[vertexCount];
                        var uvs = new Vector2[vertexCount];
                        var weights = new BoneWeight[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            vertices[i] = Vec(r);
                            normals[i] = Vec(r);
                            uvs[i] = new Vector2(Float(r), Float(r));
                            // Exactly four bone influences per vertex, matching Unity's BoneWeight
                            // and SkinQuality.Bone4.
                            var indices = new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() };
                            var raw = new[] { Float(r), Float(r), Float(r), Float(r) };
                            float sum = 0f;
                            for (int j = 0; j < 4; j++)
                            {
                                if (indices[j] < 0 || indices[j] >= bones || raw[j] < 0f || raw[j] > 1.001f) throw new InvalidDataException("Invalid skin weight");
                                sum += raw[j];
                            }
                            // Weights must sum to 1 within 0.01, e.g. 0.5, 0.3, 0.195, 0 sums to
                            // 0.995 and passes.
                            if (Mathf.Abs(sum - 1f) > 0.01f) throw new InvalidDataException("Unnormalized skin weights");
                            weights[i] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = raw[0], weight1 = raw[1], weight2 = raw[2], weight3 = raw[3] };
                        }
                        var triangles = new int[indexCount];
                        for (int i = 0; i < indexCount; i++)
                        {
                            triangles[i] = r.ReadInt32();
                            if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Invalid vertex index");
                        }
                        var mesh = new Mesh();
                        // Registered before its data is assigned, so a failure later in the file
                        // still destroys it.
                        asset.Meshes.Add(mesh);
                        mesh.name = Balance.Names[kind] + " " + name;
                        // Meshes over 65535 vertices use 32-bit indices; smaller ones keep the
                        // default 16-bit format.
                        if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.vertices = vertices;
                        mesh.normals = normals;
                        mesh.uv = uvs;
                        mesh.boneWeights = weights;
                        mesh.bindposes = bindPose;
                        // Assigned after the vertices, since Unity checks triangle indices against
                        // the current vertex count.
                        mesh.triangles = triangles;
                        mesh.RecalculateBounds();
                        // Tangents need the normals and UVs assigned above.
                        mesh.RecalculateTangents();
                    }
                    // Trailing bytes mean the file did not match the expected layout.
                    if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected model data");
                }
                return asset;
            }
            catch
            {
                // Frees only what this load created; nothing has been cached yet.
                asset.Destroy();
                throw;
            }
        }
        /// <summary>
        /// Missing bones are skipped silently, so one pose routine serves skeletons that lack some
        /// names.
        /// </summary>
        void Rotate(string name, float x, float y, float z)
        {
            if (named.TryGetValue(name, out var bone)) bone.localRotation = Quaternion.Euler(x, y, z);
        }
        /// <summary>
        /// Each call starts from the rest pose, so rotations never accumulate between frames and
        /// the arm scaling from Execution is undone.
        /// </summary>
        internal void Animate(int phase, int mood, float charge, float age, float gait, float moving, float recoil)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = asset.Rest[i];
                bones[i].localRotation = Quaternion.identity;
                bones[i].localScale = Vector3.one;
            }
            // blink is nonzero only while sin(age*1.7) exceeds 0.97, giving brief fast twitches of
            // up to 3 degrees.
            float pace = Mathf.Sin(gait), blink = Mathf.Sin(age * 1.7f) > 0.97f ? Mathf.Sin(age * 43f) * 3f : 0f;
            Rotate("head", -recoil * 10f, Mathf.Sin(age * 0.7f) * (mood == 0 ? 7 : 2), kind == 5 ? -11f + Mathf.Sin(age * 1.1f) * 2 : kind == 4 ? 12f + blink * 3 : 0f);
            for (int side = 0; side < 2; side++)
            {
                string suffix = side == 0 ? "L" : "R";
                // Adding PI to the right side's phase flips the sine, so left and right limbs
                // swing in opposition.
                float direction = side == 0 ? -1 : 1, legPhase = gait + side * Mathf.PI, swing = Mathf.Sin(legPhase) * moving;
                Rotate("leg" + suffix, swing * 18, 0f, direction * 3);
                // Shins bend only on the forward half of the swing, e.g. swing 0.5 gives -12.5
                // degrees and swing -0.5 gives 0.
                Rotate("shin" + suffix, -Mathf.Max(0f, swing) * 25, 0f, 0f);
                Rotate("arm" + suffix, -swing * 12f - recoil * 12, 0f, direction * 2);
                Rotate("fore" + suffix, Mathf.Sin(legPhase + .6f) * moving * 9, 0f, 0f);
                if (kind == 1) Rotate("wing" + suffix, 0f, direction * (charge * 26 + recoil * 17 + Mathf.Sin(age * (mood == 1 ? 9f : 2.3f)) * 8), 0f);
            }
            if (kind == 0) Rotate("jaw", charge * 12 + recoil * 18, 0f, 0f);
            if (kind == 2) for (int i = 0; i < 6; i++)
            {
                // Even and odd legs run half a cycle apart, giving an alternating gait across the
                // six legs.
                float leg = Mathf.Sin(gait + (i % 2) * Mathf.PI) * moving;
                Rotate("leg" + i, leg * 9, 0f, leg * 4);
                Rotate("tip" + i, -Mathf.Max(0f, leg) * 16, 0f, 0f);
            }
            if (kind == 3) for (int i = 0; i < 4; i++)
            {
                // Petals sit 90 degrees apart: petal 0 tilts on z by bulge, petal 1 tilts on x by
                // -bulge. Phase 2 fixes bulge at 32 before recoil.
                float angle = i * Mathf.PI / 2f, bulge = (phase == 2 ? 32f : charge * 22f) - recoil * 12f;
                Rotate("petal" + i, -Mathf.Sin(angle) * bulge, 0f, Mathf.Cos(angle) * bulge);
            }
            // Yaw is rounded to steps of 3 degrees between -9 and 9 and then scaled by moving.
            if (kind == 4) for (int i = 0; i < 7; i++) Rotate("fold" + i, recoil * (i % 2 == 0 ? 12 : -12), Mathf.Round(Mathf.Sin(gait + i * .6f) * 3) * 3 * moving, blink);
            // Rotate replaces localRotation, so these values override head, jaw and limb poses set
            // above.
            if (kind == 6)
            {
                bool recoiling = phase == 2, handling = phase == 3;
                // step is zero for mood 4, mood 2 or handling, which freezes the gait terms below.
                float step = mood == 4 || handling || mood == 2 ? 0f : moving;
                Rotate("head", handling ? 25f : -Mathf.Sin(gait + .8f) * 8 * step, Mathf.Sin(age * 0.8f) * 9, 18f + Mathf.Sin(age * 1.9f) * 6 - pace * 12 * step);
                Rotate("jaw", handling || recoiling ? 22f : 5f + Mathf.Sin(age * 2.4f) * 4, 0f, Mathf.Sin(age * 1.3f) * 3);
                for (int side = 0; side < 2; side++)
                {
                    string suffix = side == 0 ? "L" : "R";
                    float swing = Mathf.Sin(gait + (side == 0 ? 0 : Mathf.PI + .35f));
                    Rotate("leg" + suffix, swing * (side == 0 ? 24 : 13) * step, 0, (side == 0 ? -1 : 1) * 4);
                    Rotate("shin" + suffix, -Mathf.Max(0, swing) * (side == 0 ? 32 : 16) * step, 0, 0);
                    // Priority order: handling, then recoil, then mood 2 charge, then the walking
                    // swing with uneven left and right amounts.
                    Rotate("arm" + suffix, handling ? -72 : recoiling ? -83 : mood == 2 ? charge * -35 : -swing * (side == 0 ? 8 : 23) * step, 0, (side == 0 ? -1 : 1) * (handling ? 18 : 6));
                    Rotate("fore" + suffix, handling ? -24 : 8 + Mathf.Sin(gait + (side == 0 ? 0 : Mathf.PI + .35f) + .7f) * 14 * step, 0, 0);
                }
            }
        }
        /// <summary>
        /// Kind 5 only, applied over the Animate pose: the arms reach toward a world-space head,
        /// and a squeeze ramps in over 0.18 after CurseRules.SnapSeconds.
        /// </summary>
        internal void Execution(float age, Vector3 victimHead)
        {
            if (kind != 5) return;
            // Eased reach over the first 1.5 of age, e.g. age 0.75 clamps to 0.5 and SmoothStep
            // keeps 0.5.
            float reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 1.5f));
            float squeeze = Mathf.Clamp01((age - CurseRules.SnapSeconds) / .18f);
            Rotate("head", -reach * 14f, squeeze * 22f, -11f + reach * 17f);
            for (int side = 0; side < 2; side++)
            {
                string suffix = side == 0 ? "L" : "R";
                // Direct indexing, unlike Rotate, so these bone names must exist in the model.
                var arm = named["arm" + suffix];
                var fore = named["fore" + suffix];
                // Target is in model space, offset 0.15 to each side and moved by the squeeze.
                var target = model.InverseTransformPoint(victimHead) + new Vector3(side == 0 ? -.15f : .15f, squeeze * .55f, -squeeze * .2f);
                // Bone order matches the asset arrays, so these indices select the matching rest
                // offsets.
                int armIndex = Array.IndexOf(bones, arm), foreIndex = Array.IndexOf(bones, fore);
                var bone = asset.Rest[foreIndex];
                // Estimates the rest fingertip as the arm origin plus forearm offset plus a fixed
                // hand offset.
                var originalFingertip = asset.Rest[armIndex] + bone + new Vector3(0f, -.57f, .19f);
                var wanted = Vector3.Lerp(originalFingertip, target, reach);
                var delta = wanted - asset.Rest[armIndex];
                // Turns the arm so the forearm's rest direction points at the blended target.
                arm.localRotation = Quaternion.FromToRotation(bone.normalized, delta.normalized);
                float length = bone.magnitude + .6f;
                // Stretches the arm toward the target, e.g. distance 1.2 over length 1.0 scales by
                // 1.2, while 2.0 clamps to 1.65.
                arm.localScale = Vector3.one * Mathf.Clamp(delta.magnitude / length, .75f, 1.65f);
                // Keeps the forearm straight so the arm rotation alone aims the reach.
                fore.localRotation = Quaternion.identity;
            }
        }
        /// <summary>
        /// A second call does nothing; the last user removes the cache entry before destroying
        /// shared objects, so a later TryCreate reloads the file.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            UnityEngine.Object.Destroy(model.gameObject);
            if (--asset.Users == 0)
            {
                Cache.Remove(kind);
                asset.Destroy();
            }
        }
    }
}
