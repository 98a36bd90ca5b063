// Stand-in for the game's projectile components that src checks an inflictor for (RoR2.Projectile).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour { }

    public class ProjectileDotZone : MonoBehaviour { }
}
