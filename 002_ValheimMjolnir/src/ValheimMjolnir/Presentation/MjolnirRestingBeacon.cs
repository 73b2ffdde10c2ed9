/*
 * Attaches a component to an undiscovered Mjolnir lying in the world that drops lightning bolts
 * onto it at random intervals until it is discovered or destroyed. Ensure is the only way a beacon
 * is created, and it sets the config and drop before the first Update can run. Update then
 * alternates Strike and ScheduleNextStrike. Stop removes the beacon and the persistent hover
 * lightning that Ensure added with it.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirRestingBeacon : MonoBehaviour
    {
        private MjolnirConfig config;
        private ItemDrop drop;
        private float nextStrike;
        private bool stopped;

        internal static void Ensure(ItemDrop hammer, MjolnirConfig settings)
        {
            // Nothing is attached on a null graphics device, when the beacon is disabled, once the
            // hammer is discovered, or when a beacon already exists, so repeated calls never stack
            // beacons.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || hammer == null || !hammer || !settings.RestingBeaconEnabled.Value
                || !MjolnirItemIdentity.IsUndiscovered(hammer.m_itemData)
                || hammer.GetComponent<MjolnirRestingBeacon>() != null)
            {
                return;
            }

            MjolnirRestingBeacon beacon =
                hammer.gameObject.AddComponent<MjolnirRestingBeacon>();
            beacon.config = settings;
            beacon.drop = hammer;
            beacon.ScheduleNextStrike(true);
            MjolnirEffects.AddPersistentHammerLightning(hammer.gameObject, settings);
        }

        private void Update()
        {
            if (stopped)
            {
                return;
            }
            // Once the item is discovered or the drop is destroyed, the beacon ends for good
            // rather than pausing.
            if (drop == null || !drop || !MjolnirItemIdentity.IsUndiscovered(drop.m_itemData))
            {
                Stop();
                return;
            }
            if (Time.time < nextStrike)
            {
                return;
            }

            Strike();
            ScheduleNextStrike(false);
        }

        private void Strike()
        {
            Vector3 target = transform.position;
            // The bolt always starts at least 4 units above the hammer, whatever the configured
            // height.
            float height = Mathf.Max(4f, config.RestingBeaconBoltHeight.Value);
            float intensity = config.ReducedLightningFlash.Value ? 0.55f : 1f;
            MjolnirEffects.CreateLightningBolt(
                target + Vector3.up * height, target, config, intensity);
            // About a third of strikes also play thunder.
            if (Random.value < 0.34f)
            {
                MjolnirEffects.PlayVanillaSound("sfx_thunder", target, 0.45f, 1f);
            }
        }

        private void ScheduleNextStrike(bool firstStrike)
        {
            float minimum =
                Mathf.Max(0.5f, config.RestingBeaconMinimumInterval.Value);
            float maximum =
                Mathf.Max(minimum, config.RestingBeaconMaximumInterval.Value);
            // The first delay may be as short as a quarter of the minimum, so a new beacon flashes
            // sooner. For example, a minimum of 8 and maximum of 20 gives 2–20 s at first and 8–20
            // s afterwards.
            nextStrike = Time.time + (firstStrike
                ? Random.Range(minimum * 0.25f, maximum)
                : Random.Range(minimum, maximum));
        }

        /// <summary>
        /// The stopped flag keeps Update from striking in the frame between Destroy and the
        /// component's actual removal.
        /// </summary>
        private void Stop()
        {
            stopped = true;
            if (gameObject != null)
            {
                var hover = GetComponent<MjolnirPersistentHammerLightning>();
                if (hover != null) Destroy(hover);
            }
            Destroy(this);
        }
    }
}
