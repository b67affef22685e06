/*
 * Freezes every rigidbody, animator and character motor in the scene except those under one kept
 * body or its model. Every playing particle system is also paused when Cfg.FreezeParticles is on.
 * Each change is stored with a closure that restores the state recorded just before it. Thaw runs
 * those closures and empties the list, and Toggle switches between holding and thawing.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MachinimaTools
{
    /// <summary>
    /// Holds the world still around one character: rigidbodies go kinematic, animators stop, motors switch
    /// off and particles pause. A thaw gives each thing back exactly what it had.
    /// </summary>
    internal class WorldFreeze : MonoBehaviour
    {
        public static WorldFreeze Instance { get; private set; }

        // Each held thing, and how to give it back.
        private readonly List<KeyValuePair<Object, Action>> _held = new List<KeyValuePair<Object, Action>>();

        public bool Active { get; private set; }

        public int FrozenCount => _held.Count;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Thawing here means removing this component never leaves the world frozen.
            Thaw();
            if (Instance == this) Instance = null;
        }

        public string Toggle(CharacterBody keep)
        {
            if (Active)
            {
                Thaw();
                return "World thawed";
            }

            // The model transform may sit outside the body's hierarchy, so a component under
            // either one is kept. With a null body nothing is kept.
            Transform model = keep == null || keep.modelLocator == null ? null : keep.modelLocator.modelTransform;
            bool Kept(Component c) => keep != null && (c.transform.IsChildOf(keep.transform) || (model != null && c.transform.IsChildOf(model)));

            foreach (var rb in FindObjectsOfType<Rigidbody>())
            {
                if (Kept(rb)) continue;
                bool kinematic = rb.isKinematic;
                // Values are captured per body before the change, so each closure restores that
                // body's own flag and velocities.
                Vector3 velocity = rb.velocity, spin = rb.angularVelocity;
                rb.isKinematic = true;
                Hold(rb, () => { rb.isKinematic = kinematic; rb.velocity = velocity; rb.angularVelocity = spin; });
            }
            foreach (var a in FindObjectsOfType<Animator>())
            {
                if (Kept(a)) continue;
                float speed = a.speed;
                a.speed = 0f;
                Hold(a, () => a.speed = speed);
            }
            foreach (var m in FindObjectsOfType<CharacterMotor>())
            {
                if (Kept(m)) continue;
                bool enabled = m.enabled;
                m.enabled = false;
                Hold(m, () => m.enabled = enabled);
            }
            if (Cfg.FreezeParticles.Value)
            {
                foreach (var ps in FindObjectsOfType<ParticleSystem>())
                {
                    // Only systems already playing are paused, so a thaw calls Play only on those
                    // that were running.
                    if (!ps.isPlaying || Kept(ps)) continue;
                    ps.Pause();
                    Hold(ps, ps.Play);
                }
            }

            Active = true;
            return $"World held ({FrozenCount})";
        }

        private void Hold(Object thing, Action giveBack)
        {
            _held.Add(new KeyValuePair<Object, Action>(thing, giveBack));
        }

        /// <summary>Gives everything back, skipping what was destroyed meanwhile.</summary>
        public void Thaw()
        {
            foreach (var h in _held)
            {
                // Unity-style null check: an object destroyed while frozen compares equal to null,
                // and its restore is skipped.
                if (h.Key != null) h.Value();
            }
            _held.Clear();
            Active = false;
        }
    }
}
