// Stand-in for RoR2's run: Run with its fixed clock and game over, artifacts, difficulty, boss groups and the teleporter.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Only Normal and Hard exist here; the game also defines Easy as 0 and further indexes after
    /// Hard.
    /// </summary>
    public enum DifficultyIndex { Normal = 1, Hard }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public DifficultyIndex selectedDifficulty { get; set; } = DifficultyIndex.Normal;
        /// Run time on the fixed clock: advances by Time.fixedDeltaTime each FixedUpdate.
        public float fixedTime { get; private set; }

        void OnEnable() { instance = this; FixedTimeStamp.tNow = fixedTime; }
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate() => FixedTimeStamp.tNow = fixedTime += Time.fixedDeltaTime;

        /// <summary>
        /// Raises the client event at once on whichever side calls it, with a report holding only
        /// the ending, where the game ends the run from the server first.
        /// </summary>
        public void BeginGameOver(GameEndingDef gameEndingDef) =>
            onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef });

        public readonly struct FixedTimeStamp
        {
            internal static float tNow;
            public readonly float t;
            public FixedTimeStamp(float t) => this.t = t;

            public static FixedTimeStamp now => new FixedTimeStamp(tNow);
            public static FixedTimeStamp negativeInfinity => new FixedTimeStamp(float.NegativeInfinity);
            public float timeSince => tNow - t;

            public static void Serialize(NetworkWriter writer, FixedTimeStamp timeStamp) => writer.Write(timeStamp.t);
            public static FixedTimeStamp Deserialize(NetworkReader reader) => new FixedTimeStamp(reader.ReadSingle());
        }
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts.Contains(artifactDef);
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled) enabledArtifacts.Add(artifactDef); else enabledArtifacts.Remove(artifactDef);
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        float enabledTime;

        /// Seconds on the fixed clock since the group was enabled.
        public float fixedTimeSinceEnabled => Time.fixedTime - enabledTime;

        void OnEnable() => enabledTime = Time.fixedTime;

        /// Called by the host when the group's last member dies.
        public void OnDefeatedServer() => onBossGroupDefeatedServer?.Invoke(this);
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
    }
}
