// Stand-in for UnityEngine's components and assets that src/ uses: colliders, renderers, meshes, materials,
// textures, cameras, lights, audio, physics queries, GUI and JsonUtility. Where Unity would render or decode,
// these only hold their values; a level here has no geometry. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity components and assets as plain holders of the values callers set, with no
    /// rendering. The few computed results (mesh bounds, viewport points, PNG size, clip length,
    /// playback state) come from simple arithmetic on those fields.
    /// </summary>
    public class Collider : Behaviour { public bool isTrigger; }
    public sealed class CapsuleCollider : Collider { public Vector3 center; public float height, radius; }
    public sealed class BoxCollider : Collider { public Vector3 center, size; }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class MeshRenderer : Renderer { }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public SkinQuality quality;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth, endWidth;
        public bool loop, useWorldSpace, generateLightingData;
        public int numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        /// <summary>
        /// Unity computes normals from the triangles. This stub only resizes the array when its
        /// length differs from the vertex count, so new normals are zero vectors and existing ones
        /// are kept.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 low = vertices[0], high = vertices[0];
            foreach (Vector3 v in vertices)
            {
                low = new Vector3(Mathf.Min(low.x, v.x), Mathf.Min(low.y, v.y), Mathf.Min(low.z, v.z));
                high = new Vector3(Mathf.Max(high.x, v.x), Mathf.Max(high.y, v.y), Mathf.Max(high.z, v.z));
            }
            bounds = new Bounds((low + high) * .5f, high - low);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it cannot find. This stub always returns a new
        /// Shader with that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public bool enableInstancing;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Unity returns false when the material's shader lacks the property. This stub answers
        /// true for any name.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object { public int width, height, anisoLevel; }
    public enum TextureFormat { RGBA32 = 4 }
    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>Accepts a PNG and takes its size from the header; the pixels are not decoded here.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            texture.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            texture.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float height = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * local.z, width = height * aspect;
            return new Vector3(.5f + .5f * local.x / width, .5f + .5f * local.y / height, local.z);
        }
    }

    public sealed class Light : Behaviour { public float intensity = 1f; }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        /// <summary>The stand-in's level has no geometry, so nothing ever blocks a line.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => false;
    }
    public static class LayerMask
    {
        /// <summary>
        /// Unity gives the index of a layer defined in the project and -1 only for an unknown name.
        /// This stub gives -1 for every name.
        /// </summary>
        public static int NameToLayer(string name) => -1;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN, WAV = 20, MPEG = 13 }
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioListener : Behaviour { }
    public sealed class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f; }
    public sealed class AudioDistortionFilter : Behaviour { public float distortionLevel = .5f; }
    public sealed class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, time;
        public bool loop, playOnAwake = true;
        public int priority = 128;
        public bool isPlaying => playing && clip != null && (loop || Time.time - startedAt < clip.length / Mathf.Max(.01f, pitch));
        public void Play() { playing = true; startedAt = Time.time - time; }
        public void Stop() { playing = false; time = 0f; }
        public void PlayOneShot(AudioClip shot) { if (clip == null) clip = shot; playing = true; startedAt = Time.time; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }
    public static class GUI
    {
        /// <summary>The labels drawn in the last frame's OnGUI calls, for the example to print.</summary>
        public static readonly List<string> Shown = new List<string>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => Shown.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }
    public static class Screen
    {
        /// <summary>
        /// Unity reports the current screen or window size. This stub always gives 1920 by 1080.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class JsonUtility
    {
        sealed class PublicFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
        }
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new PublicFields() };
        public static string ToJson(object value) => JsonConvert.SerializeObject(value, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
