// Stand-in for small game namespaces src imports: RoR2.Projectile, RoR2.Audio and RoR2.Orbs.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
    }

    public class ProjectileDotZone : MonoBehaviour { }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject { public string eventName; }
}

namespace RoR2.Orbs
{
    public abstract class Orb { public Vector3 origin; }
}
