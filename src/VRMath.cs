using UnityEngine;
using Valve.VR;

namespace VRisingVR;

internal static class VRMath
{
    /// <summary>
    /// OpenVR gives poses as a row-major 3x4 matrix with +X right, +Y up and -Z forward. Unity wants its left-handed
    /// axes, so Z is negated; the whole thing is a reflection, which changes handedness.
    /// </summary>
    public static void ToUnity(HmdMatrix34_t m, out Vector3 pos, out Quaternion rot)
    {
        // Translation sits in the fourth column: m3, m7, m11.
        pos = new Vector3(m.m3, m.m7, -m.m11);

        // The third column is the runtime's +Z; negating it gives forward (-Z), then Z is mirrored
        // for Unity.
        var forward = new Vector3(-m.m2, -m.m6, m.m10);
        var up = new Vector3(m.m1, m.m5, -m.m9);
        // LookRotation needs forward and up not to be parallel, which holds for a rotation matrix.
        rot = Quaternion.LookRotation(forward, up);
    }

    /// <summary>
    /// Projection matrix for one eye, built from the raw frustum tangents the runtime reports.
    /// </summary>
    public static Matrix4x4 Projection(CVRSystem hmd, EVREye eye, float near, float far)
    {
        float left = 0f, right = 0f, top = 0f, bottom = 0f;
        // The runtime reports tangents of the frustum edges at unit distance, not angles.
        hmd.GetProjectionRaw(eye, ref left, ref right, ref top, ref bottom);

        return new Matrix4x4
        {
            m00 = 2f / (right - left),
            m02 = (right + left) / (right - left),
            m11 = 2f / (bottom - top),
            m12 = (bottom + top) / (bottom - top),
            m22 = -(far + near) / (far - near),
            m23 = -2f * far * near / (far - near),
            m32 = -1f
        };
    }

    /// <summary>
    /// View matrix of an eye in tracking space: the inverse of the head pose combined with the eye-to-head transform.
    /// </summary>
    public static Matrix4x4 TrackingView(HmdMatrix34_t head, HmdMatrix34_t eyeToHead)
    {
        // Rotation of the eye in tracking space.
        float r00 = head.m0 * eyeToHead.m0 + head.m1 * eyeToHead.m4 + head.m2 * eyeToHead.m8;
        // r is head rotation times eye-to-head rotation, i.e. the eye's orientation in tracking
        // space.
        float r01 = head.m0 * eyeToHead.m1 + head.m1 * eyeToHead.m5 + head.m2 * eyeToHead.m9;
        float r02 = head.m0 * eyeToHead.m2 + head.m1 * eyeToHead.m6 + head.m2 * eyeToHead.m10;
        float r10 = head.m4 * eyeToHead.m0 + head.m5 * eyeToHead.m4 + head.m6 * eyeToHead.m8;
        float r11 = head.m4 * eyeToHead.m1 + head.m5 * eyeToHead.m5 + head.m6 * eyeToHead.m9;
        float r12 = head.m4 * eyeToHead.m2 + head.m5 * eyeToHead.m6 + head.m6 * eyeToHead.m10;
        float r20 = head.m8 * eyeToHead.m0 + head.m9 * eyeToHead.m4 + head.m10 * eyeToHead.m8;
        float r21 = head.m8 * eyeToHead.m1 + head.m9 * eyeToHead.m5 + head.m10 * eyeToHead.m9;
        float r22 = head.m8 * eyeToHead.m2 + head.m9 * eyeToHead.m6 + head.m10 * eyeToHead.m10;

        // Position of the eye in tracking space.
        float tx = head.m0 * eyeToHead.m3 + head.m1 * eyeToHead.m7 + head.m2 * eyeToHead.m11 + head.m3;
        // The eye offset is rotated by the head, then the head position is added.
        float ty = head.m4 * eyeToHead.m3 + head.m5 * eyeToHead.m7 + head.m6 * eyeToHead.m11 + head.m7;
        float tz = head.m8 * eyeToHead.m3 + head.m9 * eyeToHead.m7 + head.m10 * eyeToHead.m11 + head.m11;

        // For a rotation the inverse is the transpose, and the translation becomes -Rᵀ·t; no
        // handedness flip is applied here.
        return new Matrix4x4
        {
            m00 = r00, m01 = r10, m02 = r20, m03 = -(r00 * tx + r10 * ty + r20 * tz),
            m10 = r01, m11 = r11, m12 = r21, m13 = -(r01 * tx + r11 * ty + r21 * tz),
            m20 = r02, m21 = r12, m22 = r22, m23 = -(r02 * tx + r12 * ty + r22 * tz),
            m33 = 1f
        };
    }
}
