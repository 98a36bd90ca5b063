namespace RiskOfInvincible.Core;

public static class CoreDiagnostics
{
    /// <summary>
    /// Written at once: callers record a failed check just before throwing.
    /// </summary>
    public static void Record(string line) => UnityEngine.Debug.Log(line);
}
