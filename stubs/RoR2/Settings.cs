// Stand-in for RoR2's text, sound settings and server hooks: Language, ConVars, AudioManager, SfxLocator, NetworkManagerSystem.
using System;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Language
    {
        /// The text registered through R2API.LanguageAPI.Add, else the token itself (as the game shows unknown tokens).
        public static string GetString(string token) => token != null && R2API.LanguageAPI.Tokens.TryGetValue(token, out var text) ? text : token;
    }

    public class AudioManager : MonoBehaviour
    {
        static BaseConVar cvVolumeSfx = new VolumeConVar("100");
        static BaseConVar cvVolumeMsx = new VolumeConVar("100");

        /// A 0-100 volume setting at its default, read back as text.
        class VolumeConVar : BaseConVar
        {
            readonly string value;
            public VolumeConVar(string defaultValue) => value = defaultValue;
            public override string GetString() => value;
        }
    }

    public class SfxLocator : MonoBehaviour
    {
        public string landingSound;
        public string fallDamageSound;
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public abstract string GetString();
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static event Action onStartServerGlobal;
        public static event Action onStopServerGlobal;

        /// The host's server comes up with this manager and goes down with it.
        void Start() { if (NetworkServer.active) onStartServerGlobal?.Invoke(); }
        void OnDestroy() { if (NetworkServer.active) onStopServerGlobal?.Invoke(); }
    }
}
