/*
 * After each PlayerCharacterMasterController Update, this asks the Director, when one exists, to
 * relink movement to aim.
 */
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MachinimaTools
{
    [HarmonyPatch(typeof(PlayerCharacterMasterController), "Update")]
    internal static class MoveBasisPatch
    {
        private static void Postfix() => Director.Instance?.RelinkMovementToAim();
    }
}
