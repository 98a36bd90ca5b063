// Stand-in for small game namespaces src imports: RoR2.Projectile, RoR2.Audio and RoR2.Orbs.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour { }

    public class ProjectileDotZone : MonoBehaviour { }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject { }
}

namespace RoR2.Orbs
{
    public abstract class Orb { }
}
