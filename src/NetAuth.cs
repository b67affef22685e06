/*
 * The host can always change time; a client can only when AllowClientTimeControls is set.
 */
using UnityEngine.Networking;

namespace MachinimaTools
{
    internal static class NetAuth
    {
        public static bool IsServer => NetworkServer.active;

        public static bool CanControlTime => IsServer || Cfg.AllowClientTimeControls.Value;

        public static string Refusal => "Host only. Time controls desync on a client.";
    }
}
