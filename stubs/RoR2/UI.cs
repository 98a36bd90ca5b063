// Stand-in for RoR2's UI: character select (controller and preview), HUD with its target-changed event, health bar, tooltips.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public NetworkUser networkUser { get; set; }
    }
}

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
        LocalUser localUser;

        void Awake() => localUser = LocalUserManager.GetFirstLocalUser();
        void Update() { if (localUser == null) localUser = LocalUserManager.GetFirstLocalUser(); }
    }

    public class HealthBar : MonoBehaviour
    {
        public RectTransform barContainer;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public Color titleColor;
        public Color bodyColor;
        public string overrideTitleText;
        public string overrideBodyText;
    }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public static event Action<HUD> onHudTargetChangedGlobal;

        public HealthBar healthBar;
        public GameObject mainUIPanel;
        public GameObject scoreboardPanel;
        public LocalUser localUserViewer;
        public GameObject targetBodyObject { get; private set; }

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        /// Follows the viewer's body and raises onHudTargetChangedGlobal when it changes.
        void Update()
        {
            var master = localUserViewer?.cachedMaster;
            var bodyObject = master ? master.GetBodyObject() : null;
            if (ReferenceEquals(bodyObject, targetBodyObject)) return;
            targetBodyObject = bodyObject;
            onHudTargetChangedGlobal?.Invoke(this);
        }
    }
}
