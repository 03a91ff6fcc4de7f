/*
 * Builds a creature's visible body at runtime from Unity primitives and generated meshes, choosing
 * one of seven builders by kind, then adds world-space warning lines, four audio sources and a
 * scan node to the same root. The constructor's order matters: the builder must assign head and
 * fill limbs before RigHead, the rest-pose capture and the renderer hiding run. Each frame,
 * Animate mixes the audio, checks for a first sighting, poses the body, head and limbs from
 * movement, mood, phase, charge and strike, and redraws the lines. Sound, ExecutionPose and Corpse
 * override parts of that state, and Dispose destroys the generated materials and meshes.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OddCompany
{
    /// <summary>Programmatic creature art: aggressive silhouettes, warning markings and local audio.</summary>
    public sealed class Visuals
    {
        /// <summary>
        /// Body color per kind. Both this table and the constructor's emissive table are indexed by
        /// kind, so kind must lie in 0..6.
        /// </summary>
        private static readonly Color[] Colors = new[]
        {
            new Color(.39f,.31f,.27f), new Color(.29f,.28f,.25f), new Color(.25f,.30f,.27f),
            new Color(.33f,.25f,.15f), new Color(.47f,.46f,.38f), new Color(.32f,.045f,.04f),
            new Color(.12f,.13f,.12f)
        };
        /// <summary>
        /// Audio sources, lines and the scan node hang off root. Every silhouette part hangs off
        /// body, so animation can tilt and bob body without moving root.
        /// </summary>
        private readonly Transform root, body;
        private readonly int kind;
        /// <summary>
        /// Runtime-created Material and Mesh assets are not freed when their GameObjects are
        /// destroyed, so each one made here is recorded for Dispose.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly Material main, bright, dark;
        /// <summary>
        /// All three lines are set to zero positions at the start of every Animate call and redrawn
        /// only when their case applies, so they vanish as soon as that case ends.
        /// </summary>
        private LineRenderer ring, tongue, guide;
        /// <summary>
        /// limbs, restRotations and restPositions are parallel lists matched by index. The builders
        /// fill limbs, and the constructor records the rest values after every builder has run.
        /// </summary>
        private readonly List<Transform> limbs = new List<Transform>();
        private readonly List<Quaternion> restRotations = new List<Quaternion>();
        private readonly List<Vector3> restPositions = new List<Vector3>();
        /// <summary>
        /// The transform that animation turns. Each builder sets it, and RigHead or a Joint may
        /// replace it with a pivot.
        /// </summary>
        private Transform head;
        private RefinedModel refined; // null when no refined model is available
        private Transform blackoutJaw;
        /// <summary>
        /// These four arrays hold index 0 for the left side (side -1) and index 1 for the right
        /// side. Only BuildBlackout fills them.
        /// </summary>
        private readonly Transform[] blackoutArms = new Transform[2];
        private readonly Transform[] blackoutElbows = new Transform[2];
        private readonly Transform[] blackoutHips = new Transform[2];
        private readonly Transform[] blackoutKnees = new Transform[2];
        /// <summary>
        /// Eight looped lines, one circle per trail point.
        /// </summary>
        private readonly List<LineRenderer> marks = new List<LineRenderer>();
        private readonly AudioSource sound, ambience, pursuit, sighting;
        private readonly AudioLowPassFilter soundFilter, ambienceFilter, pursuitFilter;
        /// <summary>
        /// nextOcclusion is the time of the next line-of-sight test, and occlusion is 1 when clear
        /// or .28 when blocked. mix and chaseMix are fades in 0..1, and sightTime counts seconds of
        /// continuous visibility.
        /// </summary>
        private float nextOcclusion, occlusion = 1f, mix, chaseMix, sightTime;
        /// <summary>
        /// strikeAt starts at -10 so the strike factor in Animate is 0 until Sound(2) sets it.
        /// </summary>
        private float gait, strikeAt = -10f, speed;
        /// <summary>
        /// Used to estimate horizontal speed from the change in position between frames.
        /// </summary>
        private Vector3 lastPosition;
        /// <summary>
        /// Captured after any rigging, so head poses are applied relative to the head's build
        /// orientation.
        /// </summary>
        private Quaternion headRest;
        private Vector3 headScale;

        public Visuals(Transform parent, int creatureKind)
        {
            // The Body child is created with worldPositionStays false, so it sits at root's origin
            // with identity local rotation.
            root = parent; kind = creatureKind;
            body = new GameObject("Body").transform; body.SetParent(root, false);
            // Non-glowing body material. bright is the emissive accent, and dark is a shared
            // near-black material.
            main = Material(Colors[kind], false);
            Color[] emissive = new[]
            {
                new Color(.43f,.17f,.14f), new Color(.40f,.37f,.49f), new Color(.25f,.53f,.48f),
                new Color(.65f,.42f,.16f), new Color(.54f,.55f,.39f), new Color(.29f,.025f,.022f),
                new Color(.65f,.64f,.51f)
            };
            bright = Material(emissive[kind], true);
            dark = Material(new Color(.045f,.047f,.043f), false);

            // Each builder must assign head, because the lines after the switch read head
            // unconditionally.
            switch (kind)
            {
                case 0: BuildPligga(); break;
                case 1: BuildHushloom(); break;
                case 2: BuildBackstitch(); break;
                case 3: BuildTollbud(); break;
                case 4: BuildFoldback(); break;
                case 5: BuildPassenger(); break;
                case 6: BuildBlackout(); break;
            }
            // These silhouettes are re-rigged onto a head pivot so their heads can turn.
            if (kind == 0 || kind == 4 || kind == 5) RigHead();
            // Animate sets body's position and rotation but never its scale, so this enlargement
            // for kind 0 persists.
            if (kind == 0) body.localScale = new Vector3(1.3f, 1.25f, 1.3f);
            // Read after RigHead, so for kinds 0, 4 and 5 this is the pivot's identity rotation,
            // not the original head part's rotation.
            headRest = head.localRotation;
            headScale = head.localScale;
            lastPosition = root.position;
            // Records each limb's build pose. Animate later composes its pose onto restRotations
            // and offsets from restPositions.
            foreach (Transform limb in limbs)
            {
                restRotations.Add(limb.localRotation);
                restPositions.Add(limb.localPosition);
            }
            // Renderers are gathered before TryCreate, so only parts that exist at this point are
            // hidden when a refined model is returned.
            Renderer[] bodyParts = body.GetComponentsInChildren<Renderer>();
            refined = RefinedModel.TryCreate(body, kind);
            if (refined != null) foreach (Renderer part in bodyParts) part.enabled = false;
            // Lines and audio are created after the renderers were gathered and are parented to
            // root, so hiding the silhouette never hides them.
            ring = Line("Warning ring", bright, .045f, true);
            tongue = Line("Tongue", main, .13f, false);
            guide = Line("Trail guide", bright, .028f, false);
            // Eight marks cap how many trail points Animate can draw.
            for (int i = 0; i < 8; i++) marks.Add(Line("Trail " + i, bright, .04f, true));
            sound = Audio("Warning voice", false);
            ambience = Audio("Encounter bed", true);
            pursuit = Audio("Pursuit bed", true);
            sighting = Audio("First sighting", false);
            // Setting spatialBlend to 0 makes the sighting cue 2D, so it plays at the same level
            // wherever the creature is. Priority 100 ranks it between the warning voice (80) and
            // the loops (180).
            sighting.spatialBlend = 0f; sighting.priority = 100;
            // Each filter's cutoff is steered every frame by MixAudio to muffle sound when the
            // line of sight is blocked.
            soundFilter = sound.gameObject.AddComponent<AudioLowPassFilter>();
            ambienceFilter = ambience.gameObject.AddComponent<AudioLowPassFilter>();
            pursuitFilter = pursuit.gameObject.AddComponent<AudioLowPassFilter>();
            // This chained assignment sets resonance Q on the sound and ambience filters only.
            soundFilter.lowpassResonanceQ = ambienceFilter.lowpassResonanceQ = 1f;
            // Both loops start playing immediately at zero volume. MixAudio then fades them in and
            // out rather than starting and stopping them.
            ambience.clip = Plugin.Instance.Sounds[kind, 0]; ambience.volume = 0f; ambience.Play();
            pursuit.clip = Plugin.Instance.Sounds[kind, 3]; pursuit.volume = 0f; pursuit.Play();
            GameObject node = new GameObject("ScanNode");
            node.transform.SetParent(root, false);
            node.transform.localPosition = Vector3.up * 1.2f;
            // NameToLayer returns -1 when no layer has that name, in which case the fixed fallback
            // layer is used.
            int layer = LayerMask.NameToLayer("ScanNode"); node.layer = layer >= 0 ? layer : 22;
            BoxCollider collider = node.AddComponent<BoxCollider>();
            collider.isTrigger = true; collider.size = Vector3.one;
            ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
            properties.headerText = Balance.Names[kind];
            properties.subText = Balance.Advice[kind];
            // With a 0..18 m range and line of sight required, the node is scannable only within
            // 18 m and unobstructed.
            properties.minRange = 0; properties.maxRange = 18; properties.requiresLineOfSight = true;
            properties.nodeType = 1; properties.creatureScanID = -1;
        }

        /// <summary>
        /// Creates a material from the first shader found and records it for Dispose. glow selects
        /// an unlit shader and makes the emissive color equal to the base color.
        /// </summary>
        private Material Material(Color color, bool glow)
        {
            // Shader.Find returns null for a missing shader, so the chain falls through to
            // HDRP/Unlit and then Unlit/Color.
            Shader shader = Shader.Find(glow ? "HDRP/Unlit" : "HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ??
                Shader.Find("Unlit/Color");
            Material material = new Material(shader);
            // Only the color properties that the chosen shader exposes are set, so the same call
            // works whichever shader in the chain was found.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .08f);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", glow ? color : Color.black);
            // Shape, Sheet and Flesh assign these as shared materials, so every part of one
            // creature reuses the same few instances.
            material.enableInstancing = true;
            materials.Add(material); return material;
        }

        // Re-parents the static silhouette's head parts under a pivot that sits at the
        // head, so turning rotates its face rather than the shoulders.
        private void RigHead()
        {
            // The pivot takes the head's local position, so rotating it turns the head about its
            // own center.
            Transform pivot = new GameObject("Head pivot").transform;
            pivot.SetParent(body, false);
            pivot.localPosition = head.localPosition;
            // The loop runs backward because reparenting removes a child from body and shifts the
            // remaining indices. Passing true to SetParent keeps each part where it is in the
            // world.
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                Transform child = body.GetChild(i);
                if (child == head || child.name == "Photo face" || child.name == "Mask seam" ||
                    child.name == "Tongue tip" || child.name == "Eye slit" ||
                    child.name.StartsWith("Passenger face") || child.name.StartsWith("Maw"))
                    child.SetParent(pivot, true);
            }
            // From here on, head is the pivot, so the original head part and every face part
            // matched by name turn together.
            head = pivot;
        }

        /// <summary>
        /// Creates a primitive under body with the given local position and scale. Every silhouette
        /// part is made this way or by Sheet or Flesh.
        /// </summary>
        private Transform Shape(string name, PrimitiveType type, Vector3 position, Vector3 scale,
            Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name; part.transform.SetParent(body, false);
            part.transform.localPosition = position; part.transform.localScale = scale;
            // Destroy is deferred to the end of the frame, so the collider is disabled first to
            // keep it out of physics during that frame.
            Collider collider = part.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part.transform;
        }

        /// <summary>
        /// Stretches a cylinder between two body-local points. Unity's cylinder is 2 units tall, so
        /// a y scale of half the length spans from to to. For example, from (0,0,0) to (0,2,0)
        /// gives center (0,1,0), y scale 1 and no rotation.
        /// </summary>
        private Transform Bone(string name, Vector3 from, Vector3 to, float width, Material material)
        {
            Transform part = Shape(name, PrimitiveType.Cylinder, (from + to) * .5f,
                new Vector3(width, (to - from).magnitude * .5f, width), material);
            part.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
            return part;
        }

        /// <summary>
        /// Builds a flat polygon as a fan from vertex 0, made double-sided by duplicating the
        /// vertices and adding the same triangles with reversed winding. A 7-point outline yields
        /// 14 vertices and 5 triangles per face, for 30 indices.
        /// </summary>
        private Transform Sheet(string name, Vector3[] vertices, Material material)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            Vector3[] doubled = new Vector3[vertices.Length * 2];
            Array.Copy(vertices, 0, doubled, 0, vertices.Length);
            Array.Copy(vertices, 0, doubled, vertices.Length, vertices.Length);
            // The fan has vertices.Length - 2 triangles, and each one is stored twice (front and
            // back), hence 6 indices per step.
            int[] triangles = new int[(vertices.Length - 2) * 6];
            for (int i = 0; i < vertices.Length - 2; i++)
            {
                int t = i * 6;
                // Front face: vertex 0 with i+1 and i+2.
                triangles[t] = 0; triangles[t + 1] = i + 1; triangles[t + 2] = i + 2;
                // The back face uses the duplicated copy and swaps the last two indices. Because
                // the copies have separate vertices, RecalculateNormals gives each side its own
                // opposite normals.
                triangles[t + 3] = vertices.Length;
                triangles[t + 4] = vertices.Length + i + 2;
                triangles[t + 5] = vertices.Length + i + 1;
            }
            mesh.vertices = doubled; mesh.triangles = triangles; mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            GameObject part = new GameObject(name);
            part.transform.SetParent(body, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part.transform;
        }

        /// <summary>
        /// Creates a 3D source one unit above root that starts silent and is not played on awake.
        /// </summary>
        private AudioSource Audio(string name, bool loop)
        {
            GameObject sourceObject = new GameObject(name);
            sourceObject.transform.SetParent(root, false);
            sourceObject.transform.localPosition = Vector3.up;
            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear; source.minDistance = 2f;
            // Linear rolloff from 2 m makes the source inaudible beyond maxDistance: 21 m for
            // loops and 24 m for one-shots.
            source.maxDistance = loop ? 21f : 24f;
            source.dopplerLevel = 0f; source.loop = loop; source.volume = 0f;
            // In Unity a lower number means higher priority, so one-shots (80) outrank loops (180)
            // when voices run short.
            source.priority = loop ? 180 : 80;
            // When available, the local player's movement audio mixer group is reused, so these
            // sources share that output routing.
            PlayerControllerB player = Plugin.LocalPlayer;
            if (player != null && player.movementAudio != null)
                source.outputAudioMixerGroup = player.movementAudio.outputAudioMixerGroup;
            return source;
        }

        /// <summary>
        /// Called first in Animate each frame. It sets the loops' and warning's volumes and the
        /// filter cutoffs from audibility, occlusion, competing creatures and chase mood.
        /// </summary>
        private void MixAudio(int mood, float charge)
        {
            PlayerControllerB player = Plugin.LocalPlayer;
            bool heard = Plugin.Eligible(player);
            // The occlusion ray is cast at most every 0.2 s. The result is held in between.
            if (Time.time >= nextOcclusion)
            {
                nextOcclusion = Time.time + .2f;
                // player is dereferenced only when heard is true, because && short-circuits.
                occlusion = heard && !Plugin.ClearLine(root.position + Vector3.up, player.transform.position + Vector3.up) ? .28f : 1f;
            }
            float target = heard ? 1f : 0f;
            if (heard)
            {
                float distance = Vector3.Distance(root.position, player.transform.position);
                // Duck this creature when another one is closer to the player.
                foreach (Creature creature in Plugin.Instance.Creatures)
                    if (creature != null && creature.transform != root &&
                        Vector3.Distance(creature.transform.position, player.transform.position) + 1f < distance)
                    {
                        // Another creature more than 1 m closer to the player scales this one's
                        // target to .35. One such creature is enough, so the loop stops at the
                        // first match.
                        target *= .35f; break;
                    }
                // This matches the one-shot maxDistance, so the loops fade out where spatial
                // rolloff would silence the warning anyway.
                if (distance > 24f) target = 0f;
            }
            // At .8 per second, a full fade from 0 to 1 takes 1.25 s, so targets change smoothly.
            mix = Mathf.MoveTowards(mix, target, Time.deltaTime * .8f);
            // Moods 1 to 3 crossfade toward the pursuit bed in about .67 s, and other moods
            // crossfade back to the ambience bed.
            chaseMix = Mathf.MoveTowards(chaseMix, mood >= 1 && mood <= 3 ? 1f : 0f, Time.deltaTime * 1.5f);
            float volume = mix * Plugin.Instance.AmbienceVolume * occlusion;
            // While the warning voice plays, both beds drop to 40% so it stands out.
            float priorityDuck = sound.isPlaying ? .4f : 1f;
            ambience.volume = volume * (1f - chaseMix) * priorityDuck;
            pursuit.volume = volume * chaseMix * priorityDuck;
            // The warning has a floor of half volume when occluded: occlusion .28 gives
            // WarningVolume × .5.
            sound.volume = heard ? Plugin.Instance.WarningVolume * Mathf.Max(.5f, occlusion) : 0f;
            // A blocked line lowers the cutoffs (1200 Hz for the beds, 2400 Hz for the warning).
            // Lerp at rate 6 per second smooths the change over a fraction of a second.
            float cutoff = occlusion < .5f ? 1200f : 16000f;
            ambienceFilter.cutoffFrequency = Mathf.Lerp(ambienceFilter.cutoffFrequency, cutoff, Time.deltaTime * 6f);
            pursuitFilter.cutoffFrequency = Mathf.Lerp(pursuitFilter.cutoffFrequency, cutoff, Time.deltaTime * 6f);
            soundFilter.cutoffFrequency = Mathf.Lerp(soundFilter.cutoffFrequency, occlusion < .5f ? 2400f : 18000f, Time.deltaTime * 6f);
            // Stops a sighting cue in progress once the player no longer qualifies.
            if (!heard) sighting.Stop();
        }

        /// <summary>
        /// Accumulates how long the creature has stayed visibly framed, and once that reaches .25
        /// s, asks the shared sighting tracker whether to play this kind's sighting clip.
        /// </summary>
        private void CheckSighting(int mood)
        {
            PlayerControllerB player = Plugin.LocalPlayer;
            if (!Plugin.Eligible(player) || player.gameplayCamera == null) { sightTime = 0f; return; }
            Camera camera = player.gameplayCamera;
            Vector3 target = root.position + Vector3.up * 1.35f;
            Vector3 screen = camera.WorldToViewportPoint(target);
            // Framed means in front of the camera (z > 0) and inside the central part of the
            // viewport: x in .12..88 and y in .08..92.
            bool framed = screen.z > 0f && screen.x > .12f && screen.x < .88f && screen.y > .08f && screen.y < .92f;
            bool clear = Plugin.ClearLine(camera.transform.position, target);
            // sightTime resets to 0 on any frame that SightingGate.Visible rejects, so the .25 s
            // must be continuous.
            sightTime = SightingGate.Visible(Vector3.Distance(camera.transform.position, target), framed, clear, true) ?
                sightTime + Time.deltaTime : 0f;
            // Until .25 s has accumulated, the rest of the method is skipped.
            if (sightTime < .25f) return;
            bool chased = sound.isPlaying;
            // The player counts as chased if this creature's warning is playing or any creature in
            // mood 2 or 3 is within 12 m.
            foreach (Creature creature in Plugin.Instance.Creatures)
                if (creature != null && creature.Mood >= 2 && creature.Mood <= 3 &&
                    Vector3.Distance(creature.transform.position, player.transform.position) < 12f) chased = true;
            // Consume is asked on every qualifying frame. The cue plays only when it returns true.
            if (Plugin.Instance.Sightings.Consume(kind, Time.time, chased,
                Plugin.Instance.SightingScares && Plugin.Instance.SightingVolume > 0f))
            {
                sighting.clip = Plugin.Instance.Sounds[kind, 4];
                sighting.volume = Plugin.Instance.SightingVolume;
                sighting.Play();
            }
        }

        /// <summary>
        /// Builds the kind 0 figure. Its four limbs are added per side as a boot followed by a
        /// forearm, and the face parts are named so RigHead can gather them.
        /// </summary>
        private void BuildPligga()
        {
            Shape("Collapsed work coat", PrimitiveType.Capsule, new Vector3(0f, .86f, -.13f),
                new Vector3(.88f, .6f, .67f), dark).localRotation = Quaternion.Euler(15f, 0f, -7f);
            // The face texture is applied to an oval mask in front of the head.
            head = Shape("Round bald head", PrimitiveType.Sphere, new Vector3(0f, 1.7f, 0f),
                new Vector3(1.45f, 1.4f, .9f), main);
            // The face texture is assigned to each map slot the chosen shader exposes, along with
            // the keyword that enables that slot.
            Material maskMaterial = Material(new Color(.64f, .61f, .53f), false);
            if (maskMaterial.HasProperty("_BaseColorMap"))
            {
                maskMaterial.SetTexture("_BaseColorMap", Plugin.Instance.Face);
                maskMaterial.EnableKeyword("_BASECOLORMAP");
            }
            if (maskMaterial.HasProperty("_UnlitColorMap"))
            {
                maskMaterial.SetTexture("_UnlitColorMap", Plugin.Instance.Face);
                maskMaterial.EnableKeyword("_UNLIT_COLOR_MAP");
            }
            if (maskMaterial.HasProperty("_MainTex"))
                maskMaterial.SetTexture("_MainTex", Plugin.Instance.Face);
            if (maskMaterial.HasProperty("_EmissiveColorMap"))
            {
                maskMaterial.SetTexture("_EmissiveColorMap", Plugin.Instance.Face);
                maskMaterial.SetColor("_EmissiveColor", Color.black);
                maskMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
            }
            // A flat oval fan of 48 segments placed in front of the head, with UVs mapping an oval
            // region of the face texture centered at (.5, .42).
            Mesh maskMesh = new Mesh();
            maskMesh.name = "Pligga oval mask";
            const int segments = 48;
            Vector3[] maskVertices = new Vector3[segments + 1];
            Vector2[] maskUvs = new Vector2[segments + 1];
            int[] maskTriangles = new int[segments * 3];
            // The center vertex sits at z .5, in front of the rim at z .35, so the mask bulges
            // slightly toward the viewer.
            maskVertices[0] = new Vector3(0f, 1.7f, .5f);
            maskUvs[0] = new Vector2(.5f, .42f);
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                maskVertices[i + 1] = new Vector3(Mathf.Cos(angle) * .69f, 1.7f + Mathf.Sin(angle) * .66f, .35f);
                maskUvs[i + 1] = new Vector2(.5f + Mathf.Cos(angle) * .39f, .42f + Mathf.Sin(angle) * .34f);
                maskTriangles[i * 3] = 0;
                maskTriangles[i * 3 + 1] = i + 1;
                // The modulo closes the fan: for i = 47 the last triangle is (0, 48, 1).
                maskTriangles[i * 3 + 2] = (i + 1) % segments + 1;
            }
            maskMesh.vertices = maskVertices; maskMesh.uv = maskUvs;
            maskMesh.triangles = maskTriangles;
            maskMesh.RecalculateNormals(); maskMesh.RecalculateBounds();
            meshes.Add(maskMesh);
            GameObject mask = new GameObject("Photo face");
            mask.transform.SetParent(body, false);
            mask.AddComponent<MeshFilter>().sharedMesh = maskMesh;
            mask.AddComponent<MeshRenderer>().sharedMaterial = maskMaterial;

            // side takes only the values -1 and 1, mirroring each part across x.
            for (int side = -1; side <= 1; side += 2)
            {
                limbs.Add(Shape("Dragging boot", PrimitiveType.Capsule, new Vector3(side * .29f, .2f, -.12f), new Vector3(.22f, .21f, .48f), dark));
                Transform arm = Shape("Too-long forearm", PrimitiveType.Capsule, new Vector3(side * .62f, .67f, .02f), new Vector3(.13f, .53f, .14f), main);
                arm.localRotation = Quaternion.Euler(-12f, 0f, side * 12f); limbs.Add(arm);
                // Fingers are reparented to the forearm while keeping their world position, so
                // they follow its animation.
                for (int finger = 0; finger < 3; finger++)
                    Bone("Dragging finger", new Vector3(side * .62f + finger * .04f, .2f, .08f), new Vector3(side * .67f + finger * .04f, .07f, .31f), .027f, main).SetParent(arm, true);
                for (int row = 0; row < 5; row++)
                    Bone("Mask seam", new Vector3(side * .6f, 1.3f + row * .17f, .37f), new Vector3(side * .7f, 1.36f + row * .17f, .29f), .018f, dark);
            }
            for (int tear = 0; tear < 4; tear++)
                Shape("Coat tear", PrimitiveType.Cube, new Vector3(.08f, .67f + tear * .13f, .22f),
                    new Vector3(.45f, .025f, .03f), main).localRotation = Quaternion.Euler(0f, 0f, -14f);
            Shape("Tongue tip", PrimitiveType.Sphere, new Vector3(.03f, 1.35f, .56f),
                new Vector3(.22f, .12f, .18f), main);
            Material maw = Material(new Color(.25f, .065f, .06f), false);
            Material fang = Material(new Color(.56f, .52f, .37f), false);
            Shape("Maw cavity", PrimitiveType.Sphere, new Vector3(0, 1.35f, .55f), new Vector3(.83f, .6f, .22f), dark);
            Shape("Maw hanging jaw", PrimitiveType.Capsule, new Vector3(0, 1.04f, .56f), new Vector3(.76f, .16f, .28f), maw);
            Shape("Maw heavy tongue", PrimitiveType.Capsule, new Vector3(0, 1.24f, .73f), new Vector3(.36f, .13f, .45f), maw).localRotation = Quaternion.Euler(70, 0, 0);
            // side spreads the seven teeth from -.3 to .3 in steps of .1. Odd-numbered upper fangs
            // end .06 higher.
            for (int tooth = 0; tooth < 7; tooth++)
            {
                float side = (tooth - 3) * .1f;
                Bone("Maw upper fang", new Vector3(side, 1.59f, .67f), new Vector3(side * .94f, 1.39f + (tooth % 2) * .06f, .76f), .045f, fang);
                Bone("Maw lower fang", new Vector3(side, 1.08f, .68f), new Vector3(side, 1.23f, .75f), .035f, fang);
            }
            // Four spurs per side climb the back. Each is .23 higher and reaches slightly farther
            // out than the last.
            for (int side = -1; side <= 1; side += 2)
                for (int spur = 0; spur < 4; spur++)
                    Bone("Back spur", new Vector3(side * .35f, .7f + spur * .23f, -.28f), new Vector3(side * (.7f + spur * .045f), .9f + spur * .23f, -.65f), .07f, main);
        }

        /// <summary>
        /// Builds the kind 1 figure: a throat as head and two membrane wings, each of which is a
        /// limb.
        /// </summary>
        private void BuildHushloom()
        {
            head = Shape("Hollow throat", PrimitiveType.Capsule, new Vector3(0, 1.3f, 0), new Vector3(.24f, .71f, .3f), dark);
            Shape("Dim throat slit", PrimitiveType.Cube, new Vector3(0, 1.65f, .17f), new Vector3(.055f, .4f, .025f), bright);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each wing's outline is mirrored by side, and its first vertex is the hinge
                // point.
                Transform membrane = Sheet("Torn membrane", new[]
                {
                    new Vector3(side * .13f, 1.6f, 0), new Vector3(side * .6f, 2.15f, -.12f),
                    new Vector3(side * 1.04f, 1.78f, -.08f), new Vector3(side * .83f, .96f, .06f),
                    new Vector3(side * .62f, 1.3f, 0), new Vector3(side * .5f, .71f, .04f),
                    new Vector3(side * .33f, 1.17f, 0)
                }, main);
                // The hinge sits at the membrane's first vertex, so rotating the hinge swings the
                // wing about its root.
                Transform hinge = new GameObject("Wing hinge").transform; hinge.SetParent(body, false);
                hinge.localPosition = new Vector3(side * .13f, 1.6f, 0);
                membrane.SetParent(hinge, true);
                limbs.Add(hinge);
                Bone("Bent antenna", new Vector3(side * .08f, 1.93f, 0), new Vector3(side * .32f, 2.38f, -.15f), .025f, dark);
                // The veins are parented to the hinge, so they swing with the membrane.
                for (int vein = 0; vein < 4; vein++)
                    Bone("Membrane vein", new Vector3(side * .14f, 1.6f, .015f), new Vector3(side * (.4f + vein * .17f), 1f + vein * .22f, -.04f), .016f, dark).SetParent(hinge, true);
                Bone("Dangling leg", new Vector3(side * .1f, 1f, 0), new Vector3(side * .29f, .34f, .2f), .029f, main);
            }
        }

        /// <summary>
        /// Builds the kind 2 figure: a spindle as head and six legs. Only the lower needle segments
        /// are limbs, so the femurs stay fixed.
        /// </summary>
        private void BuildBackstitch()
        {
            head = Shape("Corroded spindle", PrimitiveType.Cylinder, new Vector3(0, .8f, 0), new Vector3(.55f, .45f, .55f), main);
            for (int spool = 0; spool < 2; spool++)
                Shape("Spool rim", PrimitiveType.Cylinder, new Vector3(0, .45f + spool * .7f, 0), new Vector3(1.1f, .055f, 1.1f), dark);
            // The legs are 60° apart around the spindle.
            for (int leg = 0; leg < 6; leg++)
            {
                float angle = leg * Mathf.PI / 3f;
                Vector3 knee = new Vector3(Mathf.Cos(angle) * .76f, .48f, Mathf.Sin(angle) * .76f);
                Bone("Bent steel femur", new Vector3(Mathf.Cos(angle) * .25f, .88f, Mathf.Sin(angle) * .25f), knee, .065f, dark);
                Transform tibia = Bone("Needle leg", knee, new Vector3(Mathf.Cos(angle) * .94f, .03f, Mathf.Sin(angle) * .94f), .035f, main);
                limbs.Add(tibia);
            }
            for (int wire = 0; wire < 12; wire++)
                Shape("Wound wire", PrimitiveType.Cylinder, new Vector3(0, .48f + wire * .052f, 0), new Vector3(.6f, .012f, .6f), dark);
            Shape("Thread eye", PrimitiveType.Sphere, new Vector3(0, .9f, .33f), new Vector3(.22f, .045f, .055f), bright);
        }

        /// <summary>
        /// Builds the kind 3 figure: a box head and four jaws 90° apart, which are its limbs.
        /// </summary>
        private void BuildTollbud()
        {
            head = Shape("Rusted timeclock", PrimitiveType.Cube, new Vector3(0, 1.2f, 0), new Vector3(.46f, .91f, .4f), dark);
            Shape("Approval slot", PrimitiveType.Cube, new Vector3(0, 1.35f, .28f), new Vector3(.45f, .08f, .03f), bright);
            // Each jaw is yawed to face outward and tilted 25°. Its root foot sits below it at the
            // same angle.
            for (int pair = 0; pair < 4; pair++)
            {
                float angle = pair * Mathf.PI / 2f;
                Transform jaw = Shape("Split steel jaw", PrimitiveType.Cube, new Vector3(Mathf.Cos(angle) * .38f, 1.5f, Mathf.Sin(angle) * .38f), new Vector3(.19f, 1.05f, .07f), main);
                jaw.localRotation = Quaternion.Euler(0f, 90f - pair * 90f, 25f); limbs.Add(jaw);
                Shape("Root foot", PrimitiveType.Capsule, new Vector3(Mathf.Cos(angle) * .3f, .4f, Mathf.Sin(angle) * .3f), new Vector3(.14f, .42f, .14f), dark);
            }
            for (int tooth = 0; tooth < 6; tooth++)
                Shape("Staple tooth", PrimitiveType.Cube, new Vector3(-.18f + tooth * .07f, 1.27f, .29f), new Vector3(.022f, .1f, .04f), main);
            Shape("Hanging receipt", PrimitiveType.Cube, new Vector3(.035f, .95f, .27f), new Vector3(.14f, .37f, .015f), main).localRotation = Quaternion.Euler(-12f, 0, 8);
        }

        /// <summary>
        /// Builds the kind 4 figure: seven stacked folds that are all limbs, with a tilted face
        /// that RigHead later wraps in a pivot.
        /// </summary>
        private void BuildFoldback()
        {
            // The folds alternate in x offset (±.055), yaw (±25°) and material, and each is .055
            // narrower than the one below.
            for (int vertebra = 0; vertebra < 7; vertebra++)
            {
                Transform piece = Shape("Broken vertebral fold", PrimitiveType.Cube, new Vector3(vertebra % 2 == 0 ? .055f : -.055f, .7f + vertebra * .18f, 0),
                    new Vector3(.62f - vertebra * .055f, .09f, .25f), vertebra % 2 == 0 ? main : dark);
                piece.localRotation = Quaternion.Euler(0, vertebra % 2 == 0 ? 25 : -25, 0);
                limbs.Add(piece);
            }
            head = Shape("Blank folded face", PrimitiveType.Cube, new Vector3(.04f, 2.03f, 0), new Vector3(.28f, .52f, .12f), main);
            head.localRotation = Quaternion.Euler(-14, 0, 17);
            for (int side = -1; side <= 1; side += 2)
                Shape("Backward foot", PrimitiveType.Cube, new Vector3(side * .22f, .35f, -.25f),
                    new Vector3(.12f, .7f, .48f), dark);
            Shape("Eye slit", PrimitiveType.Cube, new Vector3(0, 2f, .095f), new Vector3(.17f, .022f, .02f), dark);
            Bone("Hanging left arm", new Vector3(-.3f, 1.61f, 0), new Vector3(-.54f, .28f, .06f), .044f, main);
            Bone("Hanging right arm", new Vector3(.3f, 1.61f, 0), new Vector3(.65f, .45f, -.16f), .044f, main);
        }

        /// <summary>
        /// Builds the kind 5 figure. Its two grasping arms, left then right, are its only limbs,
        /// and every face part is named with the prefix RigHead collects.
        /// </summary>
        private void BuildPassenger()
        {
            Shape("Black shroud", PrimitiveType.Capsule, new Vector3(.03f, 1.32f, -.08f), new Vector3(.78f, .8f, .45f), dark).localRotation = Quaternion.Euler(-9, 0, -5);
            Bone("Long black neck", new Vector3(0, 1.85f, 0), new Vector3(-.1f, 2.42f, .04f), .2f, dark);
            head = Shape("Red angular skull", PrimitiveType.Cube, new Vector3(-.1f, 2.54f, .08f), new Vector3(.86f, .51f, .39f), main);
            head.localRotation = Quaternion.Euler(-8, 0, 12);
            Shape("Passenger face jaw", PrimitiveType.Sphere, new Vector3(-.04f, 2.26f, .19f), new Vector3(.42f, .74f, .27f), main);
            Shape("Passenger face screaming void", PrimitiveType.Sphere, new Vector3(-.03f, 2.3f, .345f),
                new Vector3(.3f, .54f, .075f), dark);
            for (int side = -1; side <= 1; side += 2)
            {
                Shape("Passenger face hollow eye", PrimitiveType.Sphere, new Vector3(-.1f + side * .19f, 2.62f, .30f),
                    new Vector3(.16f, .17f, .07f), dark);
                // Arm order matters: ExecutionPose treats index 0 as the left arm.
                limbs.Add(Bone("Grasping arm", new Vector3(side * .43f, 1.85f, 0), new Vector3(side * .66f, .48f, .06f), .09f, dark));
                Shape("Shroud foot", PrimitiveType.Capsule, new Vector3(side * .22f, .22f, -.04f),
                    new Vector3(.16f, .22f, .33f), dark);
            }
            // The 15 spikes are spaced 24° apart around the skull's outline. Their lengths cycle
            // through .22, .295 and .37 by spike % 3.
            for (int spike = 0; spike < 15; spike++)
            {
                float angle = spike * Mathf.PI * 2f / 15f;
                Vector3 root = new Vector3(-.1f + Mathf.Cos(angle) * .43f, 2.49f + Mathf.Sin(angle) * .35f, .05f);
                Vector3 tip = root + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), -.18f) * (.22f + (spike % 3) * .075f);
                Bone("Passenger face spike", root, tip, .014f, dark);
            }
            for (int seam = 0; seam < 5; seam++)
                Bone("Passenger face fissure", new Vector3(-.42f + seam * .14f, 2.79f, .29f),
                    new Vector3(-.32f + seam * .11f, 2.43f, .30f), .014f, dark);
        }

        /// <summary>Execution pose: the head tilts and both arms reach for the victim's head.</summary>
        public void ExecutionPose(float age, Vector3 victimHead)
        {
            // The pose applies only to kind 5, whose limbs are exactly the two grasping arms.
            if (kind != 5) return;
            // The refined model is posed too, while the silhouette below is still posed even if
            // its renderers are hidden.
            if (refined != null) refined.Execution(age, victimHead);
            // reveal eases from 0 to 1 over the first 1.5 s. For example, age .75 gives
            // SmoothStep(0, 1, .5) = .5.
            float reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 1.5f));
            // clamp stays at 0 until CurseRules.SnapSeconds, then ramps to 1 over .18 s. It adds
            // the head yaw and pulls the hands higher and closer.
            float clamp = Mathf.Clamp01((age - CurseRules.SnapSeconds) / .18f);
            head.localRotation = headRest * Quaternion.Euler(-reveal * 14f, clamp * 22f, reveal * 17f);
            for (int index = 0; index < limbs.Count; index++)
            {
                // Index 0 is the left arm and every other index is the right, matching
                // BuildPassenger's order.
                float side = index == 0 ? -1 : 1;
                Vector3 limbRoot = new Vector3(side * .43f, 1.85f, 0);
                // The victim's head is converted into root space and offset .15 sideways per hand,
                // so the two hands land on either side of it.
                Vector3 target = root.InverseTransformPoint(victimHead) + new Vector3(side * .15f, clamp * .55f, -clamp * .2f);
                // At reveal 0 the hand sits at its build position, and at reveal .5 it sits
                // halfway to the target.
                Vector3 end = Vector3.Lerp(new Vector3(side * .66f, .48f, .06f), target, reveal);
                // These three lines rebuild the arm the way Bone does: midpoint position, rotation
                // from up to the arm's direction, and a y scale of half the length at the build
                // width of .09.
                limbs[index].localPosition = (limbRoot + end) * .5f;
                limbs[index].localRotation = Quaternion.FromToRotation(Vector3.up, end - limbRoot);
                limbs[index].localScale = new Vector3(.09f, (end - limbRoot).magnitude * .5f, .09f);
            }
        }

        /// <summary>
        /// Creates a world-space line under root that starts with no points and casts no shadows.
        /// loop closes the shape back to its first point.
        /// </summary>
        private LineRenderer Line(string name, Material material, float width, bool loop)
        {
            GameObject line = new GameObject(name); line.transform.SetParent(root, false);
            LineRenderer renderer = line.AddComponent<LineRenderer>(); renderer.sharedMaterial = material;
            renderer.useWorldSpace = true; renderer.loop = loop; renderer.startWidth = width;
            renderer.endWidth = width; renderer.positionCount = 0; renderer.numCapVertices = 3;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.generateLightingData = true; return renderer;
        }

        /// <summary>
        /// Draws a 48-point horizontal circle .09 above center, with points 7.5° apart. The line's
        /// loop flag closes it.
        /// </summary>
        private void Circle(LineRenderer line, Vector3 center, float radius)
        {
            line.positionCount = 48;
            for (int point = 0; point < 48; point++)
            {
                float angle = point * Mathf.PI * 2f / 48f;
                line.SetPosition(point, center + new Vector3(Mathf.Cos(angle) * radius, .09f, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// The per-frame entry point. The order matters: audio is mixed before its kind-specific
        /// override, generic posing runs before the kind 6 and refined-model passes that build on
        /// it, and all lines are cleared before being redrawn.
        /// </summary>
        public void Animate(int phase, int mood, float charge, Vector3 aim, Vector3[] trail, float age)
        {
            // MixAudio must run first, because the kind 6 line below scales the pursuit volume it
            // has just set.
            MixAudio(mood, charge);
            // Kind 5 never triggers a sighting cue.
            if (kind != 5) CheckSighting(mood);
            if (kind == 6 && phase == 3) pursuit.volume *= .15f;
            Vector3 movement = root.position - lastPosition; lastPosition = root.position; movement.y = 0;
            // Horizontal speed is displacement over frame time, capped at 3 and smoothed at rate
            // 10. The .001 floor avoids dividing by zero. For example, .05 m in .016 s gives
            // 3.125, which is capped to 3.
            speed = Mathf.Lerp(speed, Mathf.Min(3f, movement.magnitude / Mathf.Max(Time.deltaTime, .001f)), Time.deltaTime * 10f);
            // gait is a phase in radians that advances 4 rad/s at speed 1, so a faster creature
            // steps faster.
            gait += Time.deltaTime * speed * 4f;
            // walk reaches full strength at 1 m/s. strike falls linearly from 1 to 0 over .55 s
            // after Sound(2).
            float walk = Mathf.Clamp01(speed), strike = Mathf.Clamp01(1f - (Time.time - strikeAt) / .55f);
            // sin(age·1.7) exceeds .97 for about .29 s in each 3.7 s cycle. During that window,
            // twitch oscillates quickly by up to 2.5°. Otherwise it is 0.
            float twitch = Mathf.Sin(age * 1.7f) > .97f ? Mathf.Sin(age * 43f) * 2.5f : 0f;
            // Kind 1 hovers on a slow sine whether it moves or not. The other kinds bob up to .025
            // only while walking, twice per gait cycle.
            body.localPosition = Vector3.up * (kind == 1 ? Mathf.Sin(age * 1.1f) * .055f : Mathf.Abs(Mathf.Sin(gait)) * .025f * walk);
            // The body pitches by mood: 12° in mood 4, up to -8° as charge rises in mood 2, and 5°
            // in mood 1. Kind 4 rolls with twitch instead of the gait sway.
            body.localRotation = Quaternion.Euler(mood == 4 ? 12f : mood == 2 ? -charge * 8f : mood == 1 ? 5 : 0, 0,
                kind == 4 ? twitch : Mathf.Sin(gait * .5f) * 2f * walk);
            // Kind 0 pitches up to 17° on a strike and rolls up to 16° while charging in mood 2.
            // Idle head yaw swings ±7° in mood 0 and ±1° otherwise.
            head.localRotation = headRest * Quaternion.Euler(kind == 0 ? -strike * 17f : 0, Mathf.Sin(age * .7f) * (mood == 0 ? 7 : 1),
                (kind == 0 && mood == 2) ? charge * 16f : kind == 4 ? twitch * 3f : 0);
            // Kind 1's head swells with charge and strike. For example, charge 1 and strike 1 give
            // a scale of 1.19.
            head.localScale = headScale * (kind == 1 ? 1f + charge * .12f + strike * .07f : 1f);
            for (int limb = 0; limb < limbs.Count; limb++)
            {
                Quaternion pose;
                // A pose is chosen per kind. Kind 1 spreads its wings opposite ways with charge
                // and strike, kind 3 snaps its jaws to 45° in phase 2, and kind 4 quantizes its
                // yaw to multiples of 3° (up to ±9°) for a jerky gait.
                if (kind == 6 && phase == 3)
                    pose = Quaternion.Euler(limb % 2 == 0 ? -65f : 0f, 0f, limb < 2 ? -8f : 8f);
                else if (kind == 1)
                    pose = Quaternion.Euler(0, (limb == 0 ? -1 : 1) * (charge * 32f + strike * 18f) + Mathf.Sin(age * (mood == 1 ? 9f : 2.3f) + limb) * 7f,
                        Mathf.Sin(age * 7f + limb) * 1.5f);
                else if (kind == 3) pose = Quaternion.Euler(phase == 2 ? 45f : charge * 23f - strike * 24f, 0, twitch);
                else if (kind == 4) pose = Quaternion.Euler(strike * (limb % 2 == 0 ? 12 : -12), Mathf.Round(Mathf.Sin(gait + limb * .6f) * 3f) * 3f * walk, twitch);
                else pose = Quaternion.Euler(Mathf.Sin(gait + limb * (kind == 2 ? Mathf.PI : 1f)) * 12f * walk - strike * 8f, 0, twitch * .3f);
                // The pose is applied on top of the rest rotation, so zero pose returns each limb
                // to its build orientation.
                limbs[limb].localRotation = restRotations[limb] * pose;
                // For kind 2, the π step makes alternate legs move in opposite phase, and each leg
                // lifts up to .055 only during its positive half-cycle.
                limbs[limb].localPosition = restPositions[limb] + Vector3.up * (kind == 2 ? Mathf.Max(0, Mathf.Sin(gait + limb * Mathf.PI)) * .055f * walk : 0);
            }
            // This runs after the generic pass, so its body and head values replace the ones set
            // above for kind 6.
            if (kind == 6) AnimateBlackout(phase, mood, charge, age, walk);
            if (refined != null) refined.Animate(phase, mood, charge, age, gait, walk, strike);
            ring.positionCount = 0; tongue.positionCount = 0; guide.positionCount = 0;
            // Kind 0 draws a 9 m tongue toward aim and a wedge showing its reach. aim level with
            // root normalizes to a zero vector, which collapses both shapes onto root.
            if (kind == 0 && phase != 0)
            {
                Vector3 origin = root.position + Vector3.up * 1.65f;
                Vector3 toTarget = aim - root.position; toTarget.y = 0; toTarget.Normalize();
                // In phase 2 the tongue sweeps from -50° to 50° as charge goes from 0 to 1.
                if (phase == 2) toTarget = Quaternion.Euler(0, Mathf.Lerp(-50, 50, charge), 0) * toTarget;
                // The tongue is thin in phase 1 and wide in phase 2. In phase 2 it also arcs up to
                // .3 at its middle.
                tongue.positionCount = 9; tongue.startWidth = phase == 1 ? .05f : .48f; tongue.endWidth = phase == 1 ? .035f : .24f;
                for (int point = 0; point < 9; point++)
                {
                    float fraction = point / 8f;
                    tongue.SetPosition(point, origin + toTarget * (9f * fraction) + Vector3.up * (phase == 2 ? Mathf.Sin(fraction * Mathf.PI) * .3f : 0));
                }
                // Point 0 is at root. Points 1 to 24 form a 9 m arc from -57° to 57° in about
                // 4.96° steps. Because the line loops back to root, the outline is a wedge.
                ring.positionCount = 25; ring.SetPosition(0, root.position + Vector3.up * .1f);
                Vector3 forward = aim - root.position; forward.y = 0; forward.Normalize();
                for (int segment = 1; segment < 25; segment++)
                    ring.SetPosition(segment, root.position + Vector3.up * .1f + Quaternion.Euler(0, Mathf.Lerp(-57, 57, (segment - 1) / 23f), 0) * forward * 9f);
            }
            if (kind == 1)
            {
                // Kind 1 shows a 10 m ring only once charge passes .1 or the phase is nonzero.
                if (charge > .1f || phase != 0)
                    Circle(ring, root.position, 10f);
            }
            // Kind 3 always shows a ring, tightening from 6 m to 1.4 m in phase 2.
            if (kind == 3) Circle(ring, root.position, phase == 2 ? 1.4f : 6f);
            // Trail points beyond the eighth are not drawn, and unused marks are hidden. Kind 2
            // marks are 1.5 m circles, and the rest are .28 m.
            for (int mark = 0; mark < marks.Count; mark++)
                if (mark < trail.Length) Circle(marks[mark], trail[mark], kind == 2 ? 1.5f : .28f);
                else marks[mark].positionCount = 0;
            // Kind 4 also joins its trail points into one path just above the floor, which needs
            // at least two points.
            if (kind == 4 && trail.Length > 1)
            {
                guide.positionCount = trail.Length;
                for (int point = 0; point < trail.Length; point++) guide.SetPosition(point, trail[point] + Vector3.up * .11f);
            }
        }

        /// <summary>
        /// Only roles 1 and 2 play a clip, taken from Sounds[kind, role].
        /// </summary>
        public void Sound(int role)
        {
            // The strike time is set before the eligibility check, so the strike animation plays
            // even when no sound is played.
            if (role == 2) strikeAt = Time.time;
            // No sound plays unless the local player qualifies.
            if (!Plugin.Eligible(Plugin.LocalPlayer)) return;
            if (role != 1 && role != 2) return;
            sighting.Stop(); // the warning outranks the sighting cue
            sound.clip = Plugin.Instance.Sounds[kind, role];
            // Kinds 0 and 6 play their role 1 clip at a raised pitch (2× and 7/6×). Every other
            // combination plays at normal pitch.
            sound.pitch = kind == 0 && role == 1 ? 2f : kind == 6 && role == 1 ? 7f / 6f : 1f;
            sound.volume = Plugin.Instance.WarningVolume * Mathf.Max(.5f, occlusion);
            sound.Play();
        }

        /// <summary>
        /// Destroys the refined model and every tracked material and mesh. GameObjects are left for
        /// their owner to destroy.
        /// </summary>
        public void Dispose()
        {
            if (refined != null) refined.Dispose();
            foreach (Material material in materials) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Mesh mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// Stops every source and clears every line, so no warning visuals remain on a corpse.
        /// </summary>
        public void Corpse()
        {
            sound.Stop(); ambience.Stop(); pursuit.Stop(); sighting.Stop();
            ring.positionCount = 0; tongue.positionCount = 0; guide.positionCount = 0;
            foreach (LineRenderer mark in marks) mark.positionCount = 0;
            // Tips the body 88° onto its back and lifts it .35 so it lies on the ground. The next
            // Animate call would overwrite this pose.
            body.localRotation = Quaternion.Euler(88, 0, 12); body.localPosition = Vector3.up * .35f;
        }

        /// <summary>
        /// Creates an empty pivot at a body-local point. It is then moved under parent with its
        /// world position kept, so point is always given in body space.
        /// </summary>
        private Transform Joint(string name, Vector3 point, Transform parent)
        {
            Transform joint = new GameObject(name).transform;
            joint.SetParent(body, false);
            joint.localPosition = point;
            if (parent != body) joint.SetParent(parent, true);
            return joint;
        }

        /// <summary>
        /// Builds a closed tube along a cubic Bézier from a to d (with b and c as controls), with
        /// its radius following a quadratic Bézier through start, middle and end. Like Joint, it is
        /// built in body space and then reparented.
        /// </summary>
        private Transform Flesh(string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            float start, float middle, float end, Material material, Transform parent)
        {
            // There are 17 rings of 12 vertices plus two cap centers: 206 vertices. The sides take
            // 1152 indices and the caps 72, for 1224 in total.
            const int rings = 16, sides = 12;
            Vector3[] vertices = new Vector3[(rings + 1) * sides + 2];
            for (int ring = 0; ring <= rings; ring++)
            {
                float fraction = ring / (float)rings, inverse = 1f - fraction;
                // This is the cubic Bézier point at fraction, and the next statement is its
                // derivative, giving the direction of the tube.
                Vector3 point = inverse * inverse * inverse * a + 3f * inverse * inverse * fraction * b +
                                3f * inverse * fraction * fraction * c + fraction * fraction * fraction * d;
                Vector3 tangent = (3f * inverse * inverse * (b - a) + 6f * inverse * fraction * (c - b) +
                                   3f * fraction * fraction * (d - c)).normalized;
                // The helper axis switches to up when the tangent is nearly parallel to forward,
                // which keeps the cross product from degenerating.
                Vector3 helper = Mathf.Abs(Vector3.Dot(tangent, Vector3.forward)) > .95f ? Vector3.up : Vector3.forward;
                Vector3 side = Vector3.Cross(tangent, helper).normalized;
                Vector3 normal = Vector3.Cross(side, tangent).normalized;
                // middle acts as a control value, not the midpoint radius. For example, .13, .34
                // and .20 give .25·.13 + .5·.34 + .25·.2 = .2525 at fraction .5.
                float radius = inverse * inverse * start + 2f * inverse * fraction * middle + fraction * fraction * end;
                for (int steps = 0; steps < sides; steps++)
                {
                    float angle = steps * Mathf.PI * 2f / sides;
                    vertices[ring * sides + steps] = point + radius * (side * Mathf.Cos(angle) + normal * Mathf.Sin(angle));
                }
            }
            // Each ring pair is joined by two triangles per side, and each end cap is a
            // 12-triangle fan.
            int[] triangles = new int[rings * sides * 6 + sides * 6];
            int index = 0;
            for (int ring = 0; ring < rings; ring++) for (int steps = 0; steps < sides; steps++)
            {
                int lower = ring * sides + steps, nextLower = ring * sides + (steps + 1) % sides;
                int upper = lower + sides, nextUpper = nextLower + sides;
                triangles[index++] = lower; triangles[index++] = nextLower; triangles[index++] = upper;
                triangles[index++] = nextLower; triangles[index++] = nextUpper; triangles[index++] = upper;
            }
            // The last two vertices are the cap centers, placed at the curve's endpoints.
            int startCenter = vertices.Length - 2, endCenter = vertices.Length - 1;
            vertices[startCenter] = a; vertices[endCenter] = d;
            for (int steps = 0; steps < sides; steps++)
            {
                int next = (steps + 1) % sides;
                triangles[index++] = startCenter; triangles[index++] = next; triangles[index++] = steps;
                triangles[index++] = endCenter; triangles[index++] = rings * sides + steps; triangles[index++] = rings * sides + next;
            }
            // Swapping each triangle's last two indices reverses every triangle's winding, which
            // flips which side renders and which way RecalculateNormals points.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int swap = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = swap;
            }
            Mesh mesh = new Mesh(); mesh.name = name; mesh.vertices = vertices; mesh.triangles = triangles;
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
            GameObject part = new GameObject(name); part.transform.SetParent(body, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Reparenting keeps the world position, so the mesh stays where it was built in body
            // space.
            if (parent != body) part.transform.SetParent(parent, true);
            return part.transform;
        }

        /// <summary>A dislocated silhouette: visible skin, skull, ribs and paired limbs.</summary>
        private void BuildBlackout()
        {
            Material skin = Material(new Color(.27f, .25f, .22f), false);
            Material bone = Material(new Color(.56f, .51f, .40f), false);
            Material scarRed = Material(new Color(.14f, .045f, .04f), false);
            // The torso, neck and ribs stay directly under body. Everything else hangs from joints
            // that AnimateBlackout rotates.
            Flesh("Twisted continuous torso", new Vector3(0, .8f, -.1f),
                new Vector3(-.16f, 1.05f, -.28f), new Vector3(.16f, 1.53f, -.2f), new Vector3(.08f, 1.72f, .03f), .13f, .34f, .20f, skin, body);
            // A bowed neck carrying the head forward.
            Flesh("Forward bowed neck", new Vector3(.08f, 1.63f, 0), new Vector3(.2f, 1.95f, -.15f),
                new Vector3(-.1f, 2.08f, .22f), new Vector3(0f, 2.06f, .28f), .14f, .09f, .12f, skin, body);
            // The head is a Joint rather than a mesh, so headRest is identity and every head part
            // is parented to it.
            head = Joint("Suspended skull pivot", new Vector3(0, 2.04f, .27f), body);
            Shape("Sunken cranium", PrimitiveType.Sphere, new Vector3(0, 2.12f, .28f),
                new Vector3(.43f, .6f, .35f), skin).SetParent(head, true);
            Shape("Deep oval mouth", PrimitiveType.Sphere, new Vector3(0, 1.9f, .445f),
                new Vector3(.28f, .49f, .14f), dark).SetParent(head, true);
            // The jaw hinge is nested under the head pivot, so jaw motion adds to head motion.
            blackoutJaw = Joint("Loose jaw hinge", new Vector3(0, 1.83f, .26f), head);
            Flesh("Hanging jaw arch", new Vector3(-.16f, 1.96f, .42f), new Vector3(-.27f, 1.48f, .51f),
                new Vector3(.27f, 1.48f, .51f), new Vector3(.16f, 1.96f, .42f), .05f, .065f, .045f, scarRed, blackoutJaw);
            for (int side = -1; side <= 1; side += 2)
            {
                Shape("Hollow eye socket", PrimitiveType.Sphere, new Vector3(side * .12f, 2.19f, .442f),
                    new Vector3(.13f, .105f, .055f), dark).SetParent(head, true);
                Shape("Recessed eye glint", PrimitiveType.Sphere, new Vector3(side * .12f, 2.185f, .472f),
                    new Vector3(.025f, .029f, .015f), bright).SetParent(head, true);
                Flesh("Pulled cheek tendon", new Vector3(side * .17f, 2.25f, .32f), new Vector3(side * .28f, 2.04f, .50f),
                    new Vector3(side * .12f, 1.87f, .45f), new Vector3(side * .14f, 1.72f, .38f), .045f, .045f, .015f, skin, head);
                for (int tooth = 0; tooth < 5; tooth++)
                {
                    float x = side * (.025f + tooth * .024f);
                    Flesh("Crooked upper tooth", new Vector3(x, 2.07f, .51f), new Vector3(x, 2.02f, .53f),
                        new Vector3(x * .6f, 1.98f, .51f), new Vector3(x * .6f, 1.92f + (tooth % 2) * .06f, .48f), .018f, .01f, .002f, bone, head);
                }
                // The shoulders sit at uneven heights: the left is .08 higher and the right .07
                // lower.
                Vector3 shoulder = new Vector3(side * .25f, 1.61f + (side < 0 ? .08f : -.07f), 0);
                Vector3 wrist = new Vector3(side * .56f, .93f, -.14f);
                Vector3 claw = new Vector3(side * .44f, .31f, .36f);
                // Each arm chain is shoulder joint, then upper arm, then elbow joint at the wrist
                // point, then forearm and fingers. Rotating the shoulder carries the whole arm.
                blackoutArms[side < 0 ? 0 : 1] = Joint("Offset shoulder", shoulder, body);
                Flesh("Tapered upper arm", shoulder, shoulder + new Vector3(side * .25f, -.1f, -.09f),
                    wrist + Vector3.up * .25f, wrist, .11f, .08f, .055f, skin, blackoutArms[side < 0 ? 0 : 1]);
                blackoutElbows[side < 0 ? 0 : 1] = Joint("Reverse elbow hinge", wrist, blackoutArms[side < 0 ? 0 : 1]);
                Flesh("Curled forearm", wrist, wrist + new Vector3(side * .04f, -.2f, .18f), claw + Vector3.up * .2f, claw, .06f, .07f, .03f, skin, blackoutElbows[side < 0 ? 0 : 1]);
                // The four fingers fan across .045 steps at their tips and curl down and forward
                // from the claw point.
                for (int finger = 0; finger < 4; finger++)
                {
                    Vector3 tip = claw + new Vector3((finger - 1.5f) * .045f, -.19f, .22f);
                    Flesh("Curved hooked finger", claw + new Vector3((finger - 1.5f) * .025f, 0, 0),
                        tip + Vector3.up * .1f, tip + Vector3.forward * .1f, tip, .025f, .018f, .003f, bone, blackoutElbows[side < 0 ? 0 : 1]);
                }
                Vector3 hip = new Vector3(side * .13f, .91f, -.13f);
                Vector3 knee = new Vector3(side * .23f, .48f, .04f);
                Vector3 foot = new Vector3(side * .20f, .095f, -.03f);
                // Each leg chain is hip joint, then thigh, then knee joint, then shin and foot.
                blackoutHips[side < 0 ? 0 : 1] = Joint("Uneven hip", hip, body);
                Flesh("Sinewy thigh", hip, hip + new Vector3(side * .04f, -.1f, -.1f),
                    knee + Vector3.up * .17f, knee, .12f, .1f, .06f, skin, blackoutHips[side < 0 ? 0 : 1]);
                blackoutKnees[side < 0 ? 0 : 1] = Joint("Bent knee", knee, blackoutHips[side < 0 ? 0 : 1]);
                Flesh("Bowed shin", knee, knee + new Vector3(side * .03f, -.15f, -.16f),
                    foot + Vector3.up * .13f, foot, .07f, .06f, .035f, skin, blackoutKnees[side < 0 ? 0 : 1]);
                Shape("Dragging foot", PrimitiveType.Sphere, foot + Vector3.forward * .08f,
                    new Vector3(.13f, .09f, .31f), skin).SetParent(blackoutKnees[side < 0 ? 0 : 1], true);
                // The ribs attach to body, not to a joint, so they move only with the whole body.
                for (int rib = 0; rib < 5; rib++)
                {
                    float height = 1.55f - rib * .105f;
                    Flesh("Curved exposed rib", new Vector3(side * .045f, height, .08f), new Vector3(side * .35f, height + .04f, .19f),
                        new Vector3(side * .32f, height - .06f, -.12f), new Vector3(side * .08f, height - .09f, -.25f), .022f, .035f, .014f, bone, body);
                }
            }
        }

        /// <summary>
        /// Overrides the generic pose for kind 6 by setting absolute rotations on the head, jaw and
        /// limb joints. All of these were created with identity rotation, so the angles are
        /// relative to the build pose.
        /// </summary>
        private void AnimateBlackout(int phase, int mood, float charge, float age, float moving)
        {
            float lurch = Mathf.Sin(gait), sway = Mathf.Sin(gait + .8f); bool arch = phase == 3, ready = phase == 2;
            // roam is 0 in mood 4, mood 2 and phase 3, which freezes all gait-driven motion.
            // Otherwise it equals the walk factor.
            float roam = mood == 4 || arch || mood == 2 ? 0 : moving;
            body.localPosition = new Vector3(Mathf.Sin(gait) * .065f * roam, Mathf.Abs(lurch) * .045f * roam, 0);
            // The pitch is chosen in order: mood 4 (16°), phase 3 (12°), phase 2 (26°), mood 2 (up
            // to -12° with charge), and otherwise a slight forward lean with a gait sway.
            body.localRotation = Quaternion.Euler(mood == 4 ? 16 : arch ? 12 : ready ? 26 : mood == 2 ? -12 * charge : 9 + sway * 4 * roam,
                Mathf.Sin(gait * .5f) * 7 * roam, lurch * 7 * roam);
            head.localRotation = headRest * Quaternion.Euler(arch ? 25 : -sway * 8 * roam,
                Mathf.Sin(age * .8f) * 9, 18 + Mathf.Sin(age * 1.9f) * 6 - lurch * 12 * roam);
            blackoutJaw.localRotation = Quaternion.Euler(arch || ready ? 22 : 5 + Mathf.Sin(age * 2.4f) * 4, 0,
                Mathf.Sin(age * 1.3f) * 3);
            for (int side = 0; side < 2; side++)
            {
                // The right leg runs π + .35 behind the left, so the two are not exactly opposite.
                // The knees bend only on the positive half of the swing.
                float pendulum = gait + (side == 0 ? 0 : Mathf.PI + .35f), leg = Mathf.Sin(pendulum), rise = Mathf.Max(0, leg);
                // The left hip swings 24° and the right only 13°, with similar asymmetry in the
                // knees and arms, giving an uneven limp.
                blackoutHips[side].localRotation = Quaternion.Euler(leg * (side == 0 ? 24 : 13) * roam, 0, (side == 0 ? -1 : 1) * 4);
                blackoutKnees[side].localRotation = Quaternion.Euler(-rise * (side == 0 ? 32 : 16) * roam, 0, 0);
                // In phase 3 the arms raise to -72° and in phase 2 to -83°. In mood 2 they raise
                // with charge (up to -35°). Otherwise they swing with the legs.
                blackoutArms[side].localRotation = Quaternion.Euler(arch ? -72 : ready ? -83 : mood == 2 ? charge * -35 : -leg * (side == 0 ? 8 : 23) * roam, 0, (side == 0 ? -1 : 1) * (arch ? 18 : 6));
                blackoutElbows[side].localRotation = Quaternion.Euler(arch ? -24 : 8 + Mathf.Sin(pendulum + .7f) * 14 * roam, 0, 0);
            }
        }
    }
}
