/*
 * Destroys the runtime corpse mesh and blood material along with this object, because Unity does
 * not free such assets automatically.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using UnityEngine;

internal sealed class InvincibleCorpseCleanup : MonoBehaviour
{
    internal Mesh Mesh;
    internal Material BloodMaterial;

    private void OnDestroy()
    {
        if (Mesh) Destroy(Mesh);
        if (BloodMaterial) Destroy(BloodMaterial);
    }
}
