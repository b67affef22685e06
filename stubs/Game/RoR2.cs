// Stand-in for Risk of Rain 2's own classes (RoR2): the camera rig with its override slot, the characters
// and their parts, the local user, and the two post-processing effects the game adds.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    /// <summary>
    /// The game's camera. Each frame it takes its state from the override when one is set, else it sits
    /// behind and above its target and looks at it; the state goes onto its transform and its scene camera.
    /// </summary>
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> Instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => Instances;

        public Camera sceneCam;
        public CharacterBody targetBody;
        public LocalUser localUserViewer;
        public bool enableFading = true;
        public CameraState currentCameraState;
        private ICameraStateProvider _override;

        public bool hasOverride => _override != null;
        public bool isHudAllowed { get; private set; } = true;
        public bool isUserLookAllowed { get; private set; } = true;
        public bool isControlAllowed { get; private set; } = true;

        private void Awake() { Instances.Add(this); }
        private void OnDestroy() { Instances.Remove(this); }

        // The blend time is not modelled: the override takes over at once.
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration) { _override = newOverrideCam; }
        public bool IsOverrideCam(ICameraStateProvider testOverrideCam) => _override == testOverrideCam;

        public void SetCameraState(CameraState cameraState)
        {
            currentCameraState = cameraState;
            transform.SetPositionAndRotation(cameraState.position, cameraState.rotation);
            if (sceneCam == null) return;
            sceneCam.transform.SetPositionAndRotation(cameraState.position, cameraState.rotation);
            sceneCam.fieldOfView = cameraState.fov;
        }

        private void LateUpdate()
        {
            CameraState state = currentCameraState;
            if (_override != null)
            {
                _override.GetCameraState(this, ref state);
                isHudAllowed = _override.IsHudAllowed(this);
                isUserLookAllowed = _override.IsUserLookAllowed(this);
                isControlAllowed = _override.IsUserControlAllowed(this);
            }
            else if (targetBody != null)
            {
                Vector3 at = targetBody.corePosition;
                state.position = at - targetBody.transform.forward * 8f + Vector3.up * 3f;
                state.rotation = Quaternion.LookRotation(at - state.position);
                state.fov = 60f;
                isHudAllowed = isUserLookAllowed = isControlAllowed = true;
            }
            SetCameraState(state);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> Instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => Instances;

        private void Awake() { Instances.Add(this); }
        private void OnDestroy() { Instances.Remove(this); }

        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        /// <summary>
        /// This is the body's own position here; in the game it is the position of the body's core
        /// transform when one is set.
        /// </summary>
        public Vector3 corePosition => transform.position;

        /// <summary>
        /// Returns the GameObject's name, e.g. "Commando"; the game returns the localized text of
        /// the body's name token.
        /// </summary>
        public string GetDisplayName() => name;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward => transform.forward;
    }

    // Carries its body along at its velocity.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;

        /// <summary>
        /// Plain position stepping; the game's motor moves the body through a kinematic character
        /// controller with gravity and collisions.
        /// </summary>
        private void Update() { transform.position += velocity * Time.deltaTime; }
    }

    /// <summary>The local player's controller: each frame it turns the movement keys into its body's move command,
    /// along the camera's heading, while the camera allows the player control.</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public CharacterBody body;

        private void Update()
        {
            InputBankTest bank = body == null ? null : body.inputBank;
            if (bank == null) return;
            CameraRigController rig = null;
            foreach (CameraRigController r in CameraRigController.readOnlyInstancesList)
                if (r.targetBody == body) rig = r;
            if (rig == null || !rig.isControlAllowed)
            {
                bank.moveVector = Vector3.zero;
                return;
            }
            // Keys come straight from UnityEngine.Input; the game reads the player's movement
            // through its Rewired player instead.
            Vector3 keys = new Vector3(
                (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
                (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
            bank.moveVector = Quaternion.Euler(0f, rig.transform.eulerAngles.y, 0f) * keys.normalized;
        }
    }

    public class UserProfile
    {
        public float screenShakeScale = 1f;
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;

        public LocalUser() { LocalUserManager.Users.Add(this); }
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> Users = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => Users.Count > 0 ? Users[0] : null;

        internal static void Clear() { Users.Clear(); }
    }

    public sealed class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter(), fogPower = new FloatParameter(), fogZero = new FloatParameter(),
            fogOne = new FloatParameter(), fogHeightIntensity = new FloatParameter();
        public ColorParameter fogColorStart = new ColorParameter(), fogColorMid = new ColorParameter(), fogColorEnd = new ColorParameter();
    }

    public sealed class SobelRain : PostProcessEffectSettings
    {
        public FloatParameter rainIntensity = new FloatParameter(), rainDensity = new FloatParameter(), outlineScale = new FloatParameter();
        public ColorParameter rainColor = new ColorParameter();
        public TextureParameter rainTexture = new TextureParameter();
    }
}
