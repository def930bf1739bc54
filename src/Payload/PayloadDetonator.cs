/*
 * Fuse timer for one landed payload. Setup stores the thrower, velocity and item and copies the
 * fuse from Detonation.FuseSeconds. Update counts the fuse down each frame. GoOff calls
 * Detonation.Detonate once, logs any failure once and always destroys the object.
 */
using System;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    // The component of the hidden template trigger (Detonation.Trigger): it receives the throw through IProjectile.Setup,
    // waits out the fuse, then hands off to Detonation.Detonate and removes itself.
    public class PayloadDetonator : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// -1 marks the detonator as idle or already fired, so Update does nothing before Setup or
        /// after GoOff.
        /// </summary>
        private float _fuse = -1f;
        private Character _owner;
        private Vector3 _velocity;
        private ItemDrop.ItemData _item;

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            _owner = owner;
            _velocity = velocity;
            _item = item;
            _fuse = Detonation.FuseSeconds;
            Log.Debug($"Payload landed at {transform.position}, goes off in {_fuse:0.##} s");
            // A fuse of zero or less goes off inside Setup instead of waiting for the next frame.
            if (_fuse <= 0f) GoOff();
        }

        public string GetTooltipString(int itemQuality) => "";

        private void Update()
        {
            if (_fuse < 0f) return;
            _fuse -= Time.deltaTime;
            if (_fuse <= 0f) GoOff();
        }

        private void GoOff()
        {
            _fuse = -1f; // before detonating, so a Destroy that unwinds this stack can never detonate twice
            // The finally block destroys the object even when Detonate throws.
            try { Detonation.Detonate(_owner, transform.position, transform.rotation, _velocity, _item); }
            catch (Exception e) { Log.Once("PayloadDetonator.GoOff", e); }
            finally { Destroy(gameObject); }
        }
    }
}
