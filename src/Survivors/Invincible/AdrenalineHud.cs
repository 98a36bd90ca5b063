/*
 * Draws a panel under each HUD's health bar. The panel shows the viewed body's Adrenaline buff
 * count as a filling bar and an icon for the Unbreakable passive, each with its own tooltip.
 * Initialize hooks Attach to HUD target changes and attaches to HUDs that already exist. Shutdown
 * unhooks it and destroys the components, whose OnDestroy removes the panel they built. The panel
 * is built on the first LateUpdate that finds a living body with HumanAdrenaline; from then on it
 * copies the health bar's rotation, scale and size each frame. Tooltip text is rewritten only when
 * the value, readiness or immunity changes.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// Keeps the resource and its passive together: both belong to Invincible's own health HUD, so a new
    /// HUD component avoids fighting the game's compact/classic layout systems.
    /// </summary>
    internal sealed class AdrenalineHud : MonoBehaviour
    {
        private HUD hud;
        private CharacterBody viewedBody;
        private RectTransform panel;
        private RectTransform fill;
        private Image bar;
        private Image icon;
        private Image readyPip;
        private TooltipProvider resourceTip;
        private TooltipProvider passiveTip;
        /// <summary>
        /// Reused buffer for GetWorldCorners so the per-frame call allocates nothing; index 0 holds
        /// the bar's bottom-left corner.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Displayed fill fraction in 0..1, eased toward the real count rather than jumping to it.
        /// </summary>
        private float shownValue;
        private bool lastImmune;
        private bool lastReady;
        /// <summary>
        /// The clamped count is always 0..100, so -1 never matches and forces the first title
        /// write.
        /// </summary>
        private int lastValue = -1;

        internal static void Initialize()
        {
            // Subscribing and then walking the existing instances covers HUDs created before this
            // call. Attach's component check stops a second copy when both paths reach the same
            // HUD.
            HUD.onHudTargetChangedGlobal += Attach;
            foreach (HUD instance in HUD.readOnlyInstanceList) Attach(instance);
        }

        private static void Attach(HUD target)
        {
            // Unity's null check also skips HUDs that have been destroyed.
            if (target && !target.GetComponent<AdrenalineHud>()) target.gameObject.AddComponent<AdrenalineHud>();
        }

        internal static void Shutdown()
        {
            HUD.onHudTargetChangedGlobal -= Attach;
            foreach (HUD instance in HUD.readOnlyInstanceList)
                if (instance && instance.TryGetComponent(out AdrenalineHud attached)) Destroy(attached);
        }

        /// <summary>
        /// Attach adds this component to the HUD's own GameObject, so GetComponent finds it here.
        /// </summary>
        private void Awake() => hud = GetComponent<HUD>();

        private static RectTransform Rect(string name, Transform parent, Vector2 minimum, Vector2 maximum,
            Vector2 offset, Vector2 size)
        {
            // Every helper rect gets a lower-left pivot, so its offset positions its lower-left
            // corner relative to its anchors.
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = minimum;
            rect.anchorMax = maximum;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
            return rect;
        }

        private static Image Picture(RectTransform rect, Color color, bool raycast = false)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            // Raycasting is off by default so decorative images don't catch the pointer; only the
            // icon and the bar background pass true, so their tooltips can receive hover.
            image.raycastTarget = raycast;
            return image;
        }

        private void Build(RectTransform parent)
        {
            // The 224×26 size is only initial, because LateUpdate overwrites sizeDelta with the
            // health bar's size every frame.
            panel = Rect("ROI_AdrenalineHud", parent, parent.pivot, parent.pivot, Vector2.zero, new Vector2(224f, 26f));
            // A top-left pivot lets LateUpdate place the panel by its top edge, just under the
            // bar's bottom-left corner.
            panel.pivot = new Vector2(0f, 1f);
            // The panel is positioned each frame from the health bar, so layout groups must not move it.
            panel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // The icon is 24 wide and offset 30 left of the panel, leaving a 6-unit gap before the
            // bar.
            RectTransform buffRect = Rect("Unbreakable", panel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(-30f, 0f), new Vector2(24f, 24f));
            buffRect.pivot = new Vector2(0f, 0.5f);
            icon = Picture(buffRect, Color.white, true);
            icon.sprite = InvincibleSkillIcons.Get("Unbreakable");
            passiveTip = buffRect.gameObject.AddComponent<TooltipProvider>();
            passiveTip.overrideTitleText = "Unbreakable";
            passiveTip.titleColor = new Color(1f, 0.85f, 0.45f);
            passiveTip.bodyColor = Color.white;

            // The pip is anchored at the icon's top-right corner, pulled in by 4 so the 3×3 dot
            // sits inside the icon.
            RectTransform pipRect = Rect("Ready", buffRect, Vector2.one, Vector2.one, new Vector2(-4f, -4f),
                new Vector2(3f, 3f));
            readyPip = Picture(pipRect, new Color(1f, 0.85f, 0.4f, 0.85f));

            RectTransform group = Rect("Adrenaline", panel, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Picture(group, new Color(0.6f, 0.62f, 0.65f, 0.35f), true);
            resourceTip = group.gameObject.AddComponent<TooltipProvider>();
            resourceTip.titleColor = new Color(1f, 0.5f, 0.4f);
            resourceTip.bodyColor = Color.white;
            resourceTip.overrideBodyText =
                "Builds mainly from taking damage, faster below 40% health. Increases attack speed, melee damage and damage reduction; decays gently at first after leaving combat, then at its normal rate.";

            // Stretch anchors with offset (1,1) and size (-2,-2) inset the track by one unit on
            // each side, leaving a grey border from the group image.
            RectTransform track = Rect("Track", group, Vector2.zero, Vector2.one, Vector2.one,
                new Vector2(-2f, -2f));
            Picture(track, new Color(0.06f, 0.06f, 0.07f, 0.9f));
            // The fill stretches over the track, and LateUpdate narrows it by setting anchorMax.x
            // to the shown fraction.
            fill = Rect("Fill", track, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            bar = Picture(fill, new Color(0.85f, 0.24f, 0.18f, 0.8f));
        }

        private void LateUpdate()
        {
            CharacterBody body = hud && hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            RectTransform slot = hud && hud.healthBar ? hud.healthBar.barContainer : null;
            // The panel is hidden with no body, without HumanAdrenaline, when dead, when the bar
            // container or main panel is inactive, or while the scoreboard is open.
            if (!body || !body.GetComponent<HumanAdrenaline>() || !body.healthComponent
                || !body.healthComponent.alive || !slot || !slot.gameObject.activeInHierarchy
                || !hud.mainUIPanel || !hud.mainUIPanel.activeInHierarchy
                || (hud.scoreboardPanel && hud.scoreboardPanel.activeInHierarchy))
            {
                if (panel) panel.gameObject.SetActive(false);
                return;
            }

            RectTransform parent = hud.mainUIPanel.transform as RectTransform;
            if (!parent) return;
            if (!panel) Build(parent);
            panel.gameObject.SetActive(true);
            slot.GetWorldCorners(corners);
            // Match the health bar's rotation and scale relative to the main panel, then sit just below it.
            panel.rotation = slot.rotation;
            // Each axis scale is the length of the slot's unit axis expressed in parent space, so
            // the panel inherits any scaling between the bar and the main panel.
            panel.localScale = new Vector3(
                parent.InverseTransformVector(slot.TransformVector(Vector3.right)).magnitude,
                parent.InverseTransformVector(slot.TransformVector(Vector3.up)).magnitude, 1f);
            panel.sizeDelta = slot.rect.size;
            // The panel's top-left pivot goes to the bar's bottom-left corner, moved 4 slot units
            // down along the bar's own up axis.
            panel.position = corners[0] - slot.TransformVector(Vector3.up * 4f);

            int value = Mathf.Clamp(body.GetBuffCount(HumanAdrenaline.Resource), 0, 100);
            bool ready = !body.HasBuff(HumanAdrenaline.Cooldown);
            bool immune = body.HasBuff(HumanAdrenaline.Unbreakable);
            // On a body switch the fill snaps to the new value instead of animating from the
            // previous body's. lastValue is reset so the title refreshes.
            bool bodyChanged = viewedBody != body;
            if (bodyChanged)
            {
                viewedBody = body;
                shownValue = value / 100f;
                lastValue = -1;
            }

            // The bar moves 2 fractions per unscaled second, so pausing or time scale doesn't
            // stall it; easing from 0.2 to 0.7 takes 0.25 s.
            shownValue = Mathf.MoveTowards(shownValue, value / 100f, Time.unscaledDeltaTime * 2f);
            fill.anchorMax = new Vector2(shownValue, 1f);
            // The smoothstepped level picks the colour: below 0.5 it blends green to amber using
            // level×2, above it amber to red. A shown value of 0.5 gives exactly amber.
            float level = Mathf.SmoothStep(0f, 1f, shownValue);
            bar.color = level < .5f
                ? Color.Lerp(new Color(.34f, .65f, .44f, .8f), new Color(.76f, .62f, .3f, .83f), level * 2f)
                : Color.Lerp(new Color(.76f, .62f, .3f, .83f), new Color(.9f, .28f, .22f, .9f), level * 2f - 1f);
            // Immunity outranks readiness for the icon tint, and the pip stays lit for either
            // state.
            icon.color = immune ? new Color(1f, .83f, .35f, .95f)
                : ready ? new Color(1f, 1f, 1f, .75f) : new Color(.26f, .26f, .26f, .4f);
            readyPip.enabled = ready || immune;

            if (value != lastValue)
            {
                resourceTip.overrideTitleText = "Adrenaline  " + value + " / 100";
                lastValue = value;
            }
            // bodyChanged forces the text because the stored flags belong to the previously viewed
            // body.
            if (bodyChanged || ready != lastReady || immune != lastImmune)
            {
                passiveTip.overrideBodyText = immune ? "Invulnerable — Unbreakable active."
                    : !ready ? "Recharging."
                    : "Ready — crossing below 5% combined health grants 3 seconds of invulnerability.";
                lastReady = ready;
                lastImmune = immune;
            }
        }

        private void OnDestroy()
        {
            // The panel is parented to the main UI panel rather than to this object, so it would
            // outlive the component without this call.
            if (panel) Destroy(panel.gameObject);
        }
    }
}
