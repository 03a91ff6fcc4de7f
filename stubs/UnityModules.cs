// Stand-in for Unity's NavMesh (UnityEngine.AI), the Input System and UnityWebRequest, as src/ calls them.
// Every point is on the NavMesh and every path is complete; an agent walks straight to its destination.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public sealed class NavMeshPath { public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid; }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Any point counts as on the NavMesh, whatever maxDistance and areaMask are, whereas
            // Unity snaps to the nearest mesh point and returns false when none lies within
            // maxDistance.
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path gets no corners here, only a complete status.
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        bool moving;
        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = .5f, height = 2f;
        public bool autoTraverseOffMeshLink = true, isStopped;
        public Vector3 destination { get; private set; }
        public bool isOnNavMesh => enabled;
        public Vector3 desiredVelocity
        {
            get
            {
                Vector3 way = destination - transform.position;
                return !moving || isStopped || way.magnitude <= Mathf.Max(stoppingDistance, .01f) ? Vector3.zero : way.normalized * speed;
            }
        }
        public bool SetDestination(Vector3 target) { destination = target; moving = true; return true; }
        void Update()
        {
            Vector3 velocity = desiredVelocity;
            if (velocity == Vector3.zero) return;
            float left = (destination - transform.position).magnitude - stoppingDistance;
            transform.position += velocity.normalized * Mathf.Min(left, speed * Time.deltaTime);
            velocity.y = 0f;
            if (velocity.sqrMagnitude > .0001f) transform.rotation = Quaternion.LookRotation(velocity);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>The stand-in's keyboard and pad: a binding pressed now counts as pressed for this frame.</summary>
    public static class InputState
    {
        internal static readonly HashSet<string> Pressed = new HashSet<string>();
        public static void Press(string binding) => Pressed.Add(binding);
    }

    public sealed class InputAction : IDisposable
    {
        readonly List<string> bindings = new List<string>();
        bool on;
        public string name { get; }
        public InputActionType type { get; }
        public InputAction(string name = null, InputActionType type = InputActionType.Value) { this.name = name; this.type = type; }
        public void AddBinding(string path) => bindings.Add(path);
        public void Enable() => on = true;
        public void Disable() => on = false;
        public void Dispose() => on = false;
        public bool WasPressedThisFrame() => on && bindings.Any(InputState.Pressed.Contains);
    }
}

namespace UnityEngine.Networking
{
    public class AsyncOperation { }

    /// <summary>Reads a local file: the only kind of request src/ makes.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal readonly string path;
        internal byte[] data;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal UnityWebRequest(string uri) { path = new Uri(uri).LocalPath; }
        public AsyncOperation SendWebRequest()
        {
            // The file is read synchronously, so result is final on return, whereas Unity's
            // request stays InProgress until the operation completes.
            try { data = File.ReadAllBytes(path); result = Result.Success; }
            catch (IOException failure) { error = failure.Message; result = Result.ConnectionError; }
            return new AsyncOperation();
        }
        public void Dispose() { data = null; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>Audio is not decoded here: the clip carries the file's name and no samples.</summary>
        public static AudioClip GetContent(UnityWebRequest request) =>
            AudioClip.Create(Path.GetFileNameWithoutExtension(request.path), 0, 1, 44100, false);
    }
}
