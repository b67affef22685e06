/*
 * Sets up a small scripted run for the plug-in: it clears the player loop, points BepInEx's config
 * folder under the given root, marks the run as host or client, and adds the plug-in component.
 * Start then lights the scene and spawns four characters through Body, which builds each model's
 * bones with Bone. It hooks a gamepad to a local user, makes a camera rig follow the player, and
 * steps one 1/60 s frame before returning the Stage.
 */
using System.IO;
using BepInEx;
using MachinimaTools;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Example
{
    /// <summary>A small run of the game, with the plug-in loaded as BepInEx loads it.</summary>
    public sealed class Stage
    {
        public string ConfigDir;
        public CameraRigController Rig;
        public CharacterBody Player;
        public Light Sun;
        public Gamepad Pad;

        /// <summary>An empty engine, the plug-in loaded under root/BepInEx/config, then the stage, settled for a frame.</summary>
        public static Stage Start(string root, bool client)
        {
            PlayerLoop.Clear();
            var stage = new Stage { ConfigDir = Path.Combine(root, "BepInEx", "config") };
            // BaseUnityPlugin's constructor opens its GUID.cfg under Paths.ConfigPath, so the path
            // must be set before the plug-in component is added.
            Paths.ConfigPath = stage.ConfigDir;
            NetworkServer.active = !client;
            ReInput.isReady = true;

            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            stage.Sun = new GameObject("Sun").AddComponent<Light>();
            stage.Sun.type = LightType.Directional;
            stage.Sun.intensity = 1.2f;
            stage.Sun.color = new Color(1f, 0.9f, 0.75f);
            stage.Sun.transform.rotation = Quaternion.Euler(40f, 300f, 0f);
            RenderSettings.ambientLight = new Color(0.3f, 0.32f, 0.4f);

            // A stage with rain keeps the game's rain effect, and with it the texture, in a profile.
            var rain = ScriptableObject.CreateInstance<PostProcessProfile>().AddSettings<SobelRain>();
            rain.rainTexture.value = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "texRain" };

            stage.Player = Body("Commando", new Vector3(0f, 0f, 0f), 0f, true);
            stage.Player.gameObject.AddComponent<InputBankTest>().aimDirection = Vector3.forward;
            stage.Player.gameObject.AddComponent<CharacterDirection>();
            // The master controller looks for the rig whose targetBody is this body, and it writes
            // WASD into moveVector only while that rig allows control; the rig made below is that
            // one.
            new GameObject("CommandoMaster").AddComponent<PlayerCharacterMasterController>().body = stage.Player;
            // CharacterMotor adds velocity times the frame time to the position, so this Lemurian
            // drifts about 0.0083 units along +x in each 1/60 s frame.
            Body("Lemurian", new Vector3(6f, 0f, 10f), 200f, true).characterMotor.velocity = new Vector3(0.5f, 0f, 0f);
            Body("Beetle", new Vector3(-8f, 0f, 12f), 150f, true);
            Body("Wisp", new Vector3(0f, 0f, 20f), 0f, false);

            stage.Pad = new Gamepad();
            // LocalUser's constructor registers it with LocalUserManager, so it becomes the first
            // local user.
            var user = new LocalUser { userProfile = new UserProfile { screenShakeScale = 1f }, inputPlayer = new Player() };
            user.inputPlayer.controllers.Joysticks.Add(new Joystick { name = "Xbox One Controller", template = stage.Pad });

            stage.Rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            // With no override, the rig's LateUpdate places itself 8 units behind and 3 above the
            // target and looks at it: Commando at the origin facing +z gives (0, 3, -8) and a 60°
            // view.
            stage.Rig.targetBody = stage.Player;
            stage.Rig.localUserViewer = user;
            stage.Rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
            stage.Rig.sceneCam.gameObject.AddComponent<PostProcessLayer>().volumeLayer = 1 << 20;

            var fire = new GameObject("Campfire").AddComponent<ParticleSystem>();
            fire.transform.position = new Vector3(3f, 0f, 6f);
            fire.Play();

            PlayerLoop.Frame(1f / 60f);
            return stage;
        }

        // A character with a motor, a Rigidbody and a model: an Animator and the usual bones.
        private static CharacterBody Body(string name, Vector3 at, float yaw, bool alive)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>().health = alive ? 100f : 0f;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<Rigidbody>();

            var model = new GameObject("mdl" + name);
            model.transform.SetParent(go.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.AddComponent<CharacterModel>();
            model.AddComponent<Animator>();
            go.AddComponent<ModelLocator>().modelTransform = model.transform;

            // Bones nest, so model-space heights add up: base 0.9, pelvis 1.0, chest 1.4, head
            // 1.75; hand.l sits at (-0.35, 1.3, 0.2), and its muzzle is 0.4 further forward at
            // (-0.35, 1.3, 0.6).
            Transform root = Bone("root", model.transform, Vector3.zero);
            Transform pelvis = Bone("pelvis", Bone("base", root, new Vector3(0f, 0.9f, 0f)), new Vector3(0f, 0.1f, 0f));
            Transform chest = Bone("chest", pelvis, new Vector3(0f, 0.4f, 0f));
            // The head looks a little aside and down, as in an idle pose.
            Bone("head", chest, new Vector3(0f, 0.35f, 0f)).localRotation = Quaternion.Euler(10f, 25f, 0f);
            Bone("muzzle", Bone("hand.l", chest, new Vector3(-0.35f, -0.1f, 0.2f)), new Vector3(0f, 0f, 0.4f));
            return body;
        }

        /// <summary>
        /// Local offset and rotation are set after SetParent, which keeps the world pose, so each
        /// bone ends up exactly at local under its parent with no turn of its own.
        /// </summary>
        private static Transform Bone(string name, Transform parent, Vector3 local)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent);
            t.localPosition = local;
            t.localRotation = Quaternion.identity;
            return t;
        }
    }
}
