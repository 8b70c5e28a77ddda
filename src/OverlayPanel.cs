using System;
using UnityEngine;
using Valve.VR;

namespace VRisingVR
{
    /// <summary>
    /// A lazily created OpenVR overlay: one quad floating ahead of the HMD, rendered directly
    /// by the SteamVR compositor. <see cref="SetTexture"/> only queues the texture;
    /// SubmitBridge submits it to the compositor.
    /// </summary>
    internal sealed class OverlayPanel
    {
        // --- Gaze follow parameters ---
        /// How far off the gaze direction the panel may be before it counts as looked away from.
        private const float FollowMaxAngleCos = 0.7071f;   // cos(45 deg)
        /// How far the panel's horizontal distance may differ from the requested distance before
        /// it counts as looked away from.
        private const float FollowMaxDistanceError = 1.0f;
        /// Seconds the gaze must be away before the panel is re-placed in front of it.
        private const float FollowDelay = 0.75f;

        private readonly string _key;
        private readonly string _name;
        private readonly bool _opaque;
        private readonly uint _sortOrder;
        private ulong _overlay;
        private bool _createFailed;
        private bool _visible;
        private bool _placed;
        private float _x;
        private float _z;
        private float _placedPitch;
        private float _placedDistance;
        private float _lookAwayTime;
        private float _width = -1f;  // last width pushed via SetOverlayWidthInMeters (cached to spare OpenVR calls every frame)

        public OverlayPanel(string key, string name, bool opaque, uint sortOrder = 0)
        {
            _key = key;
            _name = name;
            _opaque = opaque;
            _sortOrder = sortOrder;
        }

        public bool Visible => _visible;
        public bool Placed => _placed;
        /// <summary>Pitch/distance the panel was last placed with.</summary>
        public float PlacedPitch => _placedPitch;
        public float PlacedDistance => _placedDistance;

        /// <summary>Re-place the panel on the next UpdatePlacement call.</summary>
        public void RequestPlacement() => _placed = false;

        /// <summary>Set the panel's width without recreating it; skipped when unchanged.</summary>
        public void SetWidth(float widthMeters)
        {
            // Skipped before creation so the width is applied by EnsureCreated instead; the 0.0001
            // tolerance ignores float noise.
            if (_overlay == 0UL || MathF.Abs(widthMeters - _width) < 0.0001f) return;
            OpenVR.Overlay.SetOverlayWidthInMeters(_overlay, widthMeters);
            _width = widthMeters;
        }

        /// <param name="widthMeters">Width of the panel in metres (height follows via aspect ratio).</param>
        /// <param name="flipVertical">Flip the texture vertically.</param>
        public bool EnsureCreated(float widthMeters, bool flipVertical)
        {
            if (_overlay != 0UL) return true;
            // A failed creation is not retried every frame; Destroy clears the flag to allow
            // another attempt.
            if (_createFailed) return false;

            var ovr = OpenVR.Overlay;
            if (ovr == null) return false;

            EVROverlayError err = ovr.CreateOverlay(_key, _name, ref _overlay);
            if (err != EVROverlayError.None)
            {
                Plugin.Logger.LogError($"Could not create overlay '{_key}': {err}");
                // Reset because CreateOverlay may have written a handle even on failure, and a
                // non-zero handle would read as created.
                _overlay = 0;
                _createFailed = true;
                return false;
            }

            ovr.SetOverlayWidthInMeters(_overlay, widthMeters);
            _width = widthMeters;
            ovr.SetOverlaySortOrder(_overlay, _sortOrder);
            // Opaque panels ignore texture alpha; others treat it as premultiplied.
            Check(ovr.SetOverlayFlag(_overlay, _opaque ? VROverlayFlags.IgnoreTextureAlpha : VROverlayFlags.IsPremultiplied, true), "SetOverlayFlag");

            VRTextureBounds_t bounds = new VRTextureBounds_t
            {
                uMin = 0f, uMax = 1f,
                vMin = flipVertical ? 1f : 0f,
                vMax = flipVertical ? 0f : 1f,
            };
            ovr.SetOverlayTextureBounds(_overlay, ref bounds);

            Plugin.Logger.LogInfo($"Overlay '{_key}' created.");
            return true;
        }

        public bool UpdatePlacement(bool follow, bool havePose, HmdMatrix34_t hmd, float distance, float heightOffset, float pitchDegrees = 0f)
        {
            // Following runs before placement so a panel marked unplaced here is put back in front
            // of the gaze in this same call.
            if (follow && havePose && _placed)
                FollowGaze(hmd, distance);

            if (!_placed)
            {
                // Returns false only when the panel still has no placement and no pose is
                // available; an already placed panel reports true.
                if (!havePose) return false;   // can't place without the HMD pose; try again next frame
                Place(hmd, distance, heightOffset, pitchDegrees);
            }
            return true;
        }

        public void Show()
        {
            // Expects EnsureCreated to have succeeded first, since this does not check the runtime
            // or the handle.
            Check(OpenVR.Overlay.ShowOverlay(_overlay), "ShowOverlay");
            _visible = true;
            Plugin.Logger.LogInfo($"Overlay '{_key}' shown.");
        }

        public void Hide()
        {
            var ovr = OpenVR.Overlay;
            if (ovr != null && _overlay != 0UL) ovr.HideOverlay(_overlay);
            _visible = false;
            Plugin.Logger.LogInfo($"Overlay '{_key}' hidden.");
        }

        /// <summary>
        /// Queue a native texture handle with SubmitBridge, which submits it to this overlay.
        /// </summary>
        public void SetTexture(IntPtr nativeTexture)
        {
            SubmitBridge.QueueOverlayTexture(_overlay, nativeTexture);
        }

        public void Destroy()
        {
            var ovr = OpenVR.Overlay;
            if (ovr != null && _overlay != 0UL) ovr.DestroyOverlay(_overlay);
            // Clearing the handle and width cache lets the next EnsureCreated build a fresh
            // overlay with all settings reapplied.
            _overlay = 0;
            _createFailed = false;
            _visible = false;
            _placed = false;
            _width = -1f;
        }

        /// <summary>
        /// While the gaze stays on the panel nothing changes. Once the head has looked away for
        /// <see cref="FollowDelay"/> seconds the panel is marked unplaced, so UpdatePlacement puts
        /// it back in front of the gaze.
        /// </summary>
        private void FollowGaze(HmdMatrix34_t hmd, float distance)
        {
            if (!TryGetYawForward(hmd, out float fx, out float fz))
                return;                                    // near-vertical gaze: no stable yaw, freeze

            float tx = _x - hmd.m3, tz = _z - hmd.m11;
            float len = MathF.Sqrt(tx * tx + tz * tz);
            // A panel counts as looked at only when it is within 45 degrees of the horizontal gaze
            // and its floor distance is within 1 m of the requested one; a zero-length offset
            // never counts, which also avoids dividing by zero.
            bool hovered = len >= 0.001f
                && (fx * tx + fz * tz) / len >= FollowMaxAngleCos
                && MathF.Abs(len - distance) <= FollowMaxDistanceError;

            // Any frame with the panel in view resets the timer, so only 0.75 s of continuous
            // looking away re-places it; unscaled time keeps this working while the game is paused
            // or slowed.
            _lookAwayTime = hovered ? 0f : _lookAwayTime + Time.unscaledDeltaTime;
            if (_lookAwayTime >= FollowDelay)
                _placed = false;   // UpdatePlacement re-places it in front of the gaze
        }

        /// <summary>
        /// Place the panel <paramref name="distance"/> along the ray from <paramref name="origin"/>
        /// in <paramref name="direction"/>, facing back toward the ray's origin. The yaw comes
        /// from the ray's horizontal direction and the pitch from its elevation.
        /// </summary>
        public void PlaceAlong(Vector3 origin, Vector3 direction, float distance)
        {
            Vector3 d = direction.normalized;
            float hlen = MathF.Sqrt(d.x * d.x + d.z * d.z);
            float fx, fz;
            if (hlen < 1e-3f) { fx = 0f; fz = -1f; }       // straight down/up: any yaw reads the same
            else { fx = d.x / hlen; fz = d.z / hlen; }

            // Clamping guards Asin against a component that rounding pushes slightly past ±1.
            float pitch = MathF.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
            PlaceCore(origin.x, origin.y, origin.z, fx, fz, pitch, distance, 0f);
        }

        private void Place(HmdMatrix34_t hmd, float distance, float heightOffset, float pitchDegrees)
        {
            // Yaw-only forward from the HMD pose. SetOverlayTransformAbsolute places the quad in
            // standing space, the same space the pose is in.
            if (!TryGetYawForward(hmd, out float fx, out float fz))
            {
                // With no usable yaw the panel faces negative Z of standing space, the same
                // default PlaceAlong uses.
                fx = 0f; fz = -1f;
            }
            PlaceCore(hmd.m3, hmd.m7, hmd.m11, fx, fz, pitchDegrees, distance, heightOffset);
        }

        /// <summary>
        /// Build the absolute transform for a panel whose origin is (<paramref name="ox"/>,
        /// <paramref name="oy"/>, <paramref name="oz"/>), facing horizontal direction
        /// (<paramref name="fx"/>,<paramref name="fz"/>) and tilted <paramref name="pitchDegrees"/>
        /// up. The panel's width axis stays horizontal; its height axis tilts with the pitch.
        /// </summary>
        private void PlaceCore(float ox, float oy, float oz, float fx, float fz, float pitchDegrees, float distance, float heightOffset)
        {
            float pitch = pitchDegrees * Mathf.Deg2Rad;
            // cosPitch scales the horizontal forward and sinPitch gives its vertical part.
            float cosPitch = MathF.Cos(pitch), sinPitch = MathF.Sin(pitch);
            float fy = sinPitch;
            float pitchedX = fx * cosPitch, pitchedZ = fz * cosPitch;

            // Only the horizontal centre is stored, because FollowGaze measures gaze direction and
            // distance on the floor plane.
            _x = ox + pitchedX * distance;
            _z = oz + pitchedZ * distance;
            float cy = oy + fy * distance + heightOffset;

            HmdMatrix34_t t = new HmdMatrix34_t();
            // Columns are right (-fz, 0, fx), up (-sinPitch*fx, cosPitch, -sinPitch*fz) and the
            // negated pitched forward, so the quad's +Z faces back toward the origin. With pitch 0
            // and forward (0,-1) the right axis is (1,0,0) and the normal is (0,0,1).
            t.m0 = -fz;  t.m1 = -sinPitch * fx; t.m2 = -pitchedX;  t.m3 = _x;
            t.m4 =  0f;  t.m5 =  cosPitch;      t.m6 = -fy;        t.m7 = cy;
            t.m8 =  fx;  t.m9 = -sinPitch * fz; t.m10 = -pitchedZ; t.m11 = _z;

            Check(OpenVR.Overlay.SetOverlayTransformAbsolute(_overlay, ETrackingUniverseOrigin.TrackingUniverseStanding, ref t),
                  "SetOverlayTransformAbsolute");
            _placed = true;
            _placedPitch = pitchDegrees;
            _placedDistance = distance;
            _lookAwayTime = 0f;
        }

        /// <summary>
        /// Horizontal forward from the HMD pose (its negated Z axis projected onto the floor).
        /// Returns false when the gaze is nearly vertical and has no stable yaw.
        /// </summary>
        private static bool TryGetYawForward(HmdMatrix34_t hmd, out float fx, out float fz)
        {
            fx = -hmd.m2;
            fz = -hmd.m10;
            float hlen = MathF.Sqrt(fx * fx + fz * fz);
            // A horizontal length under 0.2 means the head looks within about 78 degrees of
            // straight up or down, where the yaw swings wildly with small head motions.
            if (hlen < 0.2f) return false;
            fx /= hlen;
            fz /= hlen;
            return true;
        }

        private static void Check(EVROverlayError err, string call)
        {
            if (err != EVROverlayError.None)
                Plugin.Logger.LogWarning($"{call} returned {err}");
        }
    }
}
