// Stand-in for RoR2's text, sound settings and server hooks: Language, ConVars, AudioManager, SfxLocator, NetworkManagerSystem.
using System;
using System.Globalization;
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
        static BaseConVar cvVolumeSfx = new VolumeConVar("volume_sfx", "100");
        static BaseConVar cvVolumeMsx = new VolumeConVar("volume_msx", "100");

        /// A 0-100 volume setting, read back as invariant-culture text.
        class VolumeConVar : BaseConVar
        {
            float value;
            public VolumeConVar(string name, string defaultValue) : base(name, defaultValue) => SetString(defaultValue);
            public override void SetString(string newValue) =>
                value = Mathf.Clamp(float.Parse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture), 0f, 100f);
            public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound;
        public string barkSound;
        public string openSound;
        public string landingSound;
        public string fallDamageSound;
        public string aliveLoopStart;
        public string aliveLoopStop;
        public string sprintLoopStart;
        public string sprintLoopStop;
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public readonly string name;
        public readonly string defaultValue;
        protected BaseConVar(string name, string defaultValue) { this.name = name; this.defaultValue = defaultValue; }
        public abstract void SetString(string newValue);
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
