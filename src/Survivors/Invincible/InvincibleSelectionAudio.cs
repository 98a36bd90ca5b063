/*
 * Plays an entrance sound on the character select screen while the local user's survivor
 * preference is ROI_Invincible and stops it when that changes. Begin finds the controller, reads
 * its private localUser field through reflection, reuses or adds one listener on the controller,
 * and records it in the static current so only one listener plays at a time. Update stops playback
 * when the selection changes and fades the voice when audio mixing is disabled. Shutdown stops
 * whichever listener is current.
 */
using RoR2;
using RoR2.UI;
using System.Reflection;
using RiskOfInvincible.Audio;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal sealed class InvincibleSelectionAudio : MonoBehaviour
    {
        private static readonly FieldInfo LocalUserField = typeof(CharacterSelectController).GetField(
            "localUser", BindingFlags.Instance | BindingFlags.NonPublic);
        private static InvincibleSelectionAudio current;
        private CharacterSelectController selector;
        private AudioVoice entrance;
        private bool active;

        internal static void Shutdown()
        {
            if (current)
                current.Stop();
        }

        internal static bool Begin(Vector3 position, NetworkUser previewUser = null)
        {
            // A preview for a non-local network user plays nothing.
            if (previewUser && previewUser.localUser == null)
                return false;
            var selector = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            if (!selector)
                return false;
            var localUser = LocalUserField?.GetValue(selector) as LocalUser;
            var preference = localUser?.currentNetworkUser ? localUser.currentNetworkUser.GetSurvivorPreference() : null;
            if (!preference || preference.cachedName != "ROI_Invincible")
                return false;

            var listener = selector.GetComponent<InvincibleSelectionAudio>() ??
                selector.gameObject.AddComponent<InvincibleSelectionAudio>();
            // A listener that is already playing is left alone, so repeated calls do not restart
            // the sound.
            if (listener.active && current == listener)
                return false;
            if (current)
                current.Stop();
            listener.selector = selector;
            // With mixing disabled, no voice is created and entrance stays null.
            listener.entrance = AudioMix.IsEnabled ? EntranceAudio.Play(position) : null;
            listener.active = true;
            current = listener;
            return true;
        }

        private bool InvincibleSelected()
        {
            var localUser = LocalUserField?.GetValue(selector) as LocalUser;
            var preference = localUser?.currentNetworkUser ? localUser.currentNetworkUser.GetSurvivorPreference() : null;
            // A missing preference counts as still selected, so playback stops only on a readable
            // choice of another survivor.
            return !preference || preference.cachedName == "ROI_Invincible";
        }
        private void Update()
        {
            if (!active)
                return;
            if (!selector || !selector.isActiveAndEnabled || !InvincibleSelected())
            {
                Stop();
                return;
            }
            // Disabling mixing fades the voice but keeps the listener active until the selection
            // changes.
            if (!AudioMix.IsEnabled)
                FadeOut(ref entrance);
        }

        /// <summary>
        /// Stops the Wwise playing ID with a 200 ms fade and destroys the voice object after 0.25
        /// s, so the fade finishes first. Nulling the ref makes further calls do nothing.
        /// </summary>
        private static void FadeOut(ref AudioVoice voice)
        {
            if (!voice)
                return;
            if (voice.PlayingId != 0)
                AkSoundEngine.StopPlayingID(voice.PlayingId, 200);
            voice.PlayingId = 0;
            Destroy(voice.gameObject, 0.25f);
            voice = null;
        }

        private void Stop()
        {
            active = false;
            FadeOut(ref entrance);
            // Clears current only when it points at this listener, so stopping a replaced listener
            // does not drop the newer one.
            if (current == this)
                current = null;
        }

        private void OnDisable() => Stop();
        private void OnDestroy() => Stop();
    }
}
