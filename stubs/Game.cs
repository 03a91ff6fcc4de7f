// Stand-in for Lethal Company's Assembly-CSharp (the types src/ calls: players, the round, the HUD, scan
// nodes, ragdolls, items) and for the SellBodiesFixed mod's plug-in. Damage and death change the player's
// health and say so on the console; HUD tips and effects are printed. Written from the callers in src/.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public enum ScreenShakeType { Big, Small, Long, VeryStrong }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform elevatorTransform;
    public bool shipHasLanded, shipIsLeaving;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject[] insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public GameObject helmetGoop;
    public Material spitOnCameraMat;
    public float spitOnCameraAlpha;
    void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log("[HUD tip] " + headerText + ": " + bodyText);
    public void ShakeCamera(ScreenShakeType shakeType) => Debug.Log("[HUD] camera shake " + shakeType);
    public void DisplaySpitOnHelmet() { helmetGoop.SetActive(true); Debug.Log("[HUD] spit on the visor"); }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int minRange, maxRange, nodeType, creatureScanID;
    public bool requiresLineOfSight;
}

public class DeadBodyInfo : MonoBehaviour
{
    public bool detachedHead;
    public Transform detachedHeadObject;
}

public class Item { public GameObject spawnPrefab; }

public class GrabbableObject : NetworkBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId, playerClientId;
        public bool isPlayerControlled, isPlayerDead, disconnectedMidGame, isInsideFactory, isInHangarShipRoom;
        public bool isSprinting, isCrouching, disableMoveInput;
        public int health = 100;
        public float sprintMeter = 1f, movementSpeed = 4.6f;
        public Camera gameplayCamera;
        public AudioListener activeAudioListener;
        public AudioSource movementAudio;
        public SkinnedMeshRenderer thisPlayerModel;

        /// <summary>
        /// Apart from the cause, the flags are ignored here and there is no ownership check, unlike
        /// the game. Health simply drops, with a floor of 0, and reaching 0 kills the player.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            Debug.Log("[Game] " + playerUsername + " took " + damageNumber + " damage (" + causeOfDeath + "), health " + health);
            if (health == 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// No body is spawned and no items are dropped here, unlike the game, whatever spawnBody
        /// says.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            Debug.Log("[Game] " + playerUsername + " died (" + causeOfDeath + ")");
        }
    }
}

namespace SellBodies
{
    /// <summary>SellBodiesFixed: one sellable body item for each power level.</summary>
    [BepInPlugin("Entity378.sellbodies", "SellBodiesFixed", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public Dictionary<string, Item> BodySpawns = new Dictionary<string, Item>();
        public List<string> BlackListed = new List<string>();
        void Awake()
        {
            for (int level = 1; level <= 3; level++)
            {
                GameObject body = new GameObject("Body level " + level);
                body.AddComponent<NetworkObject>();
                body.AddComponent<GrabbableObject>();
                body.SetActive(false);
                BodySpawns["ModdedEnemyPowerLevel" + level] = new Item { spawnPrefab = body };
            }
        }
    }
}
