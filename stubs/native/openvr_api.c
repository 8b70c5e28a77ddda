// Stand-in for SteamVR's openvr_api library: plays the runtime and one headset. The plug-in's
// Valve.VR binding (stubs/openvr) calls the VR_*, VRSystem_*, VRCompositor_* and VROverlay_* exports;
// the host sets the headset and reads back what the compositor and the overlays were given through
// the host_vr_* exports (stubs/native/Native.cs). Struct layouts follow OpenVR's Windows ones.
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_DEVICES 64
#define MAX_OVERLAYS 64
#define MAX_EVENTS 256
#define TIMING_HISTORY 16

enum { InitNone = 0, InitHmdNotFound = 108 };
enum { AppScene = 1 };
enum { CompNone = 0, CompRequestFailed = 1, CompIsNotSceneApp = 103, CompInvalidTexture = 102,
       CompIndexOutOfRange = 107, CompAlreadySubmitted = 108, CompInvalidBounds = 109 };
enum { OvNone = 0, OvInvalidHandle = 11, OvOverlayLimitExceeded = 13, OvKeyTooLong = 15,
       OvNameTooLong = 16, OvKeyInUse = 17, OvInvalidParameter = 20, OvInvalidTexture = 24 };
enum { PropSuccess = 0, PropUnknownProperty = 4, PropInvalidDevice = 5 };
enum { SubmitTextureWithPose = 8 };
enum { TrackingUninitialized = 1, TrackingRunningOK = 200, TrackingRunningOutOfRange = 201 };

typedef struct { float m[12]; } mat34;
typedef struct { void *handle; int32_t type, color_space; } texture_t;
typedef struct { void *handle; int32_t type, color_space; mat34 pose; } texture_with_pose_t;
typedef struct { float u_min, v_min, u_max, v_max; } bounds_t;
typedef struct {
    mat34 pose;
    float velocity[3], angular_velocity[3];
    int32_t tracking_result;
    uint8_t pose_valid, connected;
} device_pose_t;                                   // 80 bytes, as TrackedDevicePose_t
typedef struct {
    uint32_t type, device;
    float age;
    uint32_t pad;
    uint64_t data[6];
} vr_event_t;                                      // 64 bytes, VREvent_t with 8-byte packing
typedef struct {
    uint32_t size, frame_index, presents, mispresented, dropped, reprojection_flags;
    double system_time;
    float pre_submit_gpu_ms, post_submit_gpu_ms, total_render_gpu_ms, compositor_render_gpu_ms,
          compositor_render_cpu_ms, compositor_idle_cpu_ms, client_frame_interval_ms,
          present_call_cpu_ms, wait_for_present_cpu_ms, submit_frame_ms, wait_get_poses_called_ms,
          new_poses_ready_ms, new_frame_ready_ms, compositor_update_start_ms,
          compositor_update_end_ms, compositor_render_start_ms;
    device_pose_t hmd_pose;
    uint32_t vsyncs_ready_for_use, vsyncs_to_first_view;
} frame_timing_t;                                  // Compositor_FrameTiming, 184 bytes
typedef struct {
    uint32_t pid, presents, dropped, reprojected, presents_startup, dropped_startup,
             reprojected_startup, loading, presents_loading, dropped_loading, reprojected_loading,
             timed_out, presents_timed_out, dropped_timed_out, reprojected_timed_out, frame_submits;
    double sum_compositor_cpu_ms, sum_compositor_gpu_ms, sum_target_frame_times,
           sum_application_cpu_ms, sum_application_gpu_ms;
} cumulative_stats_t;                              // Compositor_CumulativeStats, 104 bytes

// One overlay; the host reads this very struct (host_vr_overlay).
typedef struct {
    uint64_t handle;
    char key[128], name[128];
    int32_t visible;
    float width;
    uint32_t sort_order, flags;
    int32_t has_transform, origin;
    float transform[12];
    uint64_t texture;
    int32_t texture_sets;
    float bounds[4];
    int32_t pad;
} overlay_t;
_Static_assert(sizeof(overlay_t) == 368, "overlay_t layout");

// Everything the host reads in one go (host_vr_state).
typedef struct {
    int32_t present, initialized, inits, init_failures, shutdowns, app_type;
    int32_t submits[2], submit_errors, last_submit_error;
    int32_t waits, last_poses_calls, presents, dropped, reprojected, timed_out;
    int32_t events_pending, events_polled, overlays, overlays_created, overlays_destroyed,
            overlay_texture_sets;
    uint64_t texture[2];
    float bounds[2][4];
    int32_t submit_flags[2], has_pose[2];
    float pose[2][12];
    float predicted_seconds;
    int32_t frames_submitted;
} host_state_t;
_Static_assert(sizeof(host_state_t) == 256, "host_state_t layout");

static struct {
    // headset
    uint32_t width, height;
    float projection[2][4];
    mat34 eye_to_head[2];
    float frequency, vsync_to_photons, since_vsync;
    mat34 head;
    int head_valid;
    // clock
    int clock_set;
    double clock;
    // runtime
    host_state_t s;
    int submitted[2];              // eyes submitted since the last WaitGetPoses
    double last_wait, last_second_submit, submit_time;
    int have_wait;
    uint64_t vsyncs;
    mat34 frame_pose;
    int frame_has_pose;
    frame_timing_t timing[TIMING_HISTORY];
    int timing_count;
    cumulative_stats_t sums;
    // events
    struct { uint32_t type, device; double time; } events[MAX_EVENTS];
    int event_head, event_count;
    // overlays
    overlay_t overlays[MAX_OVERLAYS];
    uint64_t next_overlay;
    char error_text[64];
} vr;

static int vr_ready;

static mat34 translation(float x, float y, float z) {
    mat34 m = {{1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z}};
    return m;
}

static void set_projection(int eye, float l, float r, float t, float b) {
    vr.projection[eye][0] = l; vr.projection[eye][1] = r;
    vr.projection[eye][2] = t; vr.projection[eye][3] = b;
}

static void reset_runtime(void) {
    memset(&vr, 0, sizeof vr);
    vr.s.present = 1;
    vr.width = 2016; vr.height = 2240;
    set_projection(0, -1.39f, 1.25f, -1.47f, 1.46f);
    set_projection(1, -1.25f, 1.39f, -1.47f, 1.46f);
    vr.eye_to_head[0] = translation(-0.0315f, 0, 0);
    vr.eye_to_head[1] = translation(0.0315f, 0, 0);
    vr.frequency = 90; vr.vsync_to_photons = 0.011f; vr.since_vsync = 0.004f;
    vr.head = translation(0, 0, 0);
    vr.head_valid = 1;
    vr.next_overlay = 1;
    vr_ready = 1;
}

static void ensure(void) { if (!vr_ready) reset_runtime(); }

// The host's clock once it sets one (deterministic runs), else the system's monotonic clock.
static double now(void) {
    if (vr.clock_set) return vr.clock;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static overlay_t *find_overlay(uint64_t handle) {
    for (int i = 0; i < vr.s.overlays; i++)
        if (vr.overlays[i].handle == handle && handle != 0) return &vr.overlays[i];
    return NULL;
}

static void head_pose(device_pose_t *out, int count) {
    if (count <= 0) return;
    memset(out, 0, sizeof *out * (size_t)count);
    for (int i = 0; i < count; i++) out[i].tracking_result = TrackingUninitialized;
    out[0].pose = vr.head;
    out[0].pose_valid = (uint8_t)vr.head_valid;
    out[0].connected = 1;
    out[0].tracking_result = vr.head_valid ? TrackingRunningOK : TrackingRunningOutOfRange;
}

// ---- runtime ----

EXPORT int32_t VR_Init(int32_t app_type) {
    ensure();
    if (!vr.s.present) {
        vr.s.init_failures++;
        return InitHmdNotFound;
    }
    vr.s.initialized = 1;
    vr.s.app_type = app_type;
    vr.s.inits++;
    return InitNone;
}

EXPORT int32_t VR_IsInitialized(void) { return vr_ready && vr.s.initialized; }

EXPORT void VR_Shutdown(void) {
    ensure();
    if (!vr.s.initialized) return;
    // The runtime drops a disconnected application's overlays and pending events.
    vr.s.initialized = 0;
    vr.s.shutdowns++;
    vr.s.overlays_destroyed += vr.s.overlays;
    vr.s.overlays = 0;
    vr.event_count = 0;
    vr.s.events_pending = 0;
}

EXPORT const char *VR_GetVRInitErrorAsEnglishDescription(int32_t error) {
    switch (error) {
    case InitNone: return "No Error (0)";
    case InitHmdNotFound: return "Hmd Not Found (108)";
    default:
        snprintf(vr.error_text, sizeof vr.error_text, "Unknown error (%d)", error);
        return vr.error_text;
    }
}

// ---- IVRSystem ----

EXPORT void VRSystem_GetRecommendedRenderTargetSize(uint32_t *width, uint32_t *height) {
    *width = vr.width;
    *height = vr.height;
}

EXPORT void VRSystem_GetProjectionRaw(int32_t eye, float *l, float *r, float *t, float *b) {
    eye = eye == 1;
    *l = vr.projection[eye][0]; *r = vr.projection[eye][1];
    *t = vr.projection[eye][2]; *b = vr.projection[eye][3];
}

EXPORT void VRSystem_GetEyeToHeadTransform(int32_t eye, mat34 *out) { *out = vr.eye_to_head[eye == 1]; }

EXPORT int32_t VRSystem_GetTimeSinceLastVsync(float *seconds, uint64_t *frame) {
    *seconds = vr.since_vsync;
    *frame = vr.vsyncs;
    return 1;
}

EXPORT float VRSystem_GetFloatTrackedDeviceProperty(uint32_t device, int32_t prop, int32_t *error) {
    if (device != 0) { *error = PropInvalidDevice; return 0; }
    *error = PropSuccess;
    switch (prop) {
    case 2001: return vr.vsync_to_photons;                          // SecondsFromVsyncToPhotons
    case 2002: return vr.frequency;                                 // DisplayFrequency
    case 2003: return fabsf(vr.eye_to_head[1].m[3] - vr.eye_to_head[0].m[3]);   // UserIpdMeters
    }
    *error = PropUnknownProperty;
    return 0;
}

// The stand-in headset holds still between host updates, so every prediction is the current pose.
EXPORT void VRSystem_GetDeviceToAbsoluteTrackingPose(int32_t origin, float predicted,
                                                     device_pose_t *poses, uint32_t count) {
    (void)origin;
    vr.s.predicted_seconds = predicted;
    head_pose(poses, (int)count);
}

EXPORT int32_t VRSystem_PollNextEvent(vr_event_t *event, uint32_t size) {
    if (!vr.s.initialized || vr.event_count == 0 || size < 16) return 0;
    vr_event_t e = {0};
    e.type = vr.events[vr.event_head].type;
    e.device = vr.events[vr.event_head].device;
    e.age = (float)(now() - vr.events[vr.event_head].time);
    vr.event_head = (vr.event_head + 1) % MAX_EVENTS;
    vr.event_count--;
    vr.s.events_pending = vr.event_count;
    vr.s.events_polled++;
    memcpy(event, &e, size < sizeof e ? size : sizeof e);
    return 1;
}

// ---- IVRCompositor ----

static int32_t submit_error(int32_t error) {
    vr.s.submit_errors++;
    vr.s.last_submit_error = error;
    return error;
}

static int bad_bound(float v) { return !(v >= 0 && v <= 1); }

EXPORT int32_t VRCompositor_Submit(int32_t eye, const texture_t *texture, const bounds_t *bounds,
                                   int32_t flags) {
    double start = now();
    if (!vr.s.initialized) return submit_error(CompRequestFailed);
    if (vr.s.app_type != AppScene) return submit_error(CompIsNotSceneApp);
    if (eye != 0 && eye != 1) return submit_error(CompIndexOutOfRange);
    if (!texture || !texture->handle) return submit_error(CompInvalidTexture);
    if (bounds && (bad_bound(bounds->u_min) || bad_bound(bounds->u_max) ||
                   bad_bound(bounds->v_min) || bad_bound(bounds->v_max)))
        return submit_error(CompInvalidBounds);
    if (vr.submitted[eye]) return submit_error(CompAlreadySubmitted);

    vr.submitted[eye] = 1;
    vr.s.submits[eye]++;
    vr.s.texture[eye] = (uint64_t)(uintptr_t)texture->handle;
    vr.s.submit_flags[eye] = flags;
    bounds_t b = bounds ? *bounds : (bounds_t){0, 0, 1, 1};
    vr.s.bounds[eye][0] = b.u_min; vr.s.bounds[eye][1] = b.v_min;
    vr.s.bounds[eye][2] = b.u_max; vr.s.bounds[eye][3] = b.v_max;
    if (flags & SubmitTextureWithPose) {
        // The texture struct is a VRTextureWithPose_t: the pose follows the Texture_t fields.
        const mat34 *pose = &((const texture_with_pose_t *)texture)->pose;
        memcpy(vr.s.pose[eye], pose->m, sizeof pose->m);
        vr.s.has_pose[eye] = 1;
        vr.frame_pose = *pose;
        vr.frame_has_pose = 1;
    }
    double end = now();
    vr.submit_time += end - start;
    if (vr.submitted[0] && vr.submitted[1]) vr.last_second_submit = end;
    return CompNone;
}

// One app frame ends at each WaitGetPoses. The vsyncs since the previous wait showed the new
// frame once both eyes came in (the rest of them reprojected), else repeated the old one
// (dropped); a gap over 2.5 frame times is a timeout.
static void end_frame(void) {
    double t = now();
    double frame = 1.0 / vr.frequency;
    double gap = vr.have_wait ? t - vr.last_wait : frame;
    int n = (int)floor(gap / frame + 0.5);
    if (n < 1) n = 1;
    int both = vr.submitted[0] && vr.submitted[1];

    frame_timing_t ft = {0};
    ft.size = sizeof ft;
    ft.frame_index = (uint32_t)vr.s.waits;
    ft.system_time = t;
    ft.client_frame_interval_ms = (float)(gap * 1000);
    ft.wait_get_poses_called_ms = ft.client_frame_interval_ms;
    ft.submit_frame_ms = (float)(vr.submit_time * 1000);
    ft.vsyncs_ready_for_use = (uint32_t)n;
    if (both) {
        vr.s.presents += n;
        vr.s.reprojected += n - 1;
        vr.s.frames_submitted++;
        ft.presents = (uint32_t)n;
        ft.vsyncs_to_first_view = 1;
        // No GPU here: the app's render time is from the last wait to its second eye submit.
        float render = vr.have_wait ? (float)((vr.last_second_submit - vr.last_wait) * 1000) : 0;
        ft.pre_submit_gpu_ms = ft.total_render_gpu_ms = ft.new_frame_ready_ms = render;
    } else {
        vr.s.dropped += n;
        ft.dropped = (uint32_t)n;
    }
    if (vr.have_wait && gap > 2.5 * frame) vr.s.timed_out++;
    if (vr.frame_has_pose) {
        ft.hmd_pose.pose = vr.frame_pose;
        ft.hmd_pose.pose_valid = 1;
        ft.hmd_pose.connected = 1;
        ft.hmd_pose.tracking_result = TrackingRunningOK;
    } else {
        head_pose(&ft.hmd_pose, 1);
    }
    vr.sums.sum_target_frame_times += n * frame * 1000;

    memmove(&vr.timing[1], &vr.timing[0], sizeof vr.timing[0] * (TIMING_HISTORY - 1));
    vr.timing[0] = ft;
    if (vr.timing_count < TIMING_HISTORY) vr.timing_count++;
    vr.vsyncs += (uint64_t)n;
    vr.s.waits++;
    vr.last_wait = t;
    vr.have_wait = 1;
    vr.submitted[0] = vr.submitted[1] = 0;
    vr.submit_time = 0;
    vr.frame_has_pose = 0;
}

EXPORT int32_t VRCompositor_WaitGetPoses(device_pose_t *render, uint32_t render_count,
                                         device_pose_t *game, uint32_t game_count) {
    if (!vr.s.initialized) return CompRequestFailed;
    if (vr.s.app_type != AppScene) return CompIsNotSceneApp;
    end_frame();
    head_pose(render, (int)render_count);
    head_pose(game, (int)game_count);
    return CompNone;
}

EXPORT int32_t VRCompositor_GetLastPoses(device_pose_t *render, uint32_t render_count,
                                         device_pose_t *game, uint32_t game_count) {
    if (!vr.s.initialized) return CompRequestFailed;
    vr.s.last_poses_calls++;
    head_pose(render, (int)render_count);
    head_pose(game, (int)game_count);
    return CompNone;
}

EXPORT int32_t VRCompositor_GetFrameTiming(frame_timing_t *timing, uint32_t frames_ago) {
    uint32_t size = timing->size;
    if (!vr.s.initialized || size < 8 || size > sizeof *timing || (int)frames_ago >= vr.timing_count)
        return 0;
    memcpy(timing, &vr.timing[frames_ago], size);
    timing->size = size;
    return 1;
}

EXPORT void VRCompositor_GetCumulativeStats(cumulative_stats_t *stats, uint32_t size) {
    cumulative_stats_t c = vr.sums;
    c.pid = (uint32_t)getpid();
    c.presents = (uint32_t)vr.s.presents;
    c.dropped = (uint32_t)vr.s.dropped;
    c.reprojected = (uint32_t)vr.s.reprojected;
    c.timed_out = (uint32_t)vr.s.timed_out;
    c.frame_submits = (uint32_t)vr.s.frames_submitted;
    memcpy(stats, &c, size < sizeof c ? size : sizeof c);
}

// ---- IVROverlay ----

EXPORT int32_t VROverlay_CreateOverlay(const char *key, const char *name, uint64_t *handle) {
    *handle = 0;
    if (!vr.s.initialized) return OvInvalidHandle;
    if (strlen(key) >= sizeof vr.overlays[0].key) return OvKeyTooLong;
    if (strlen(name) >= sizeof vr.overlays[0].name) return OvNameTooLong;
    for (int i = 0; i < vr.s.overlays; i++)
        if (strcmp(vr.overlays[i].key, key) == 0) return OvKeyInUse;
    if (vr.s.overlays == MAX_OVERLAYS) return OvOverlayLimitExceeded;
    overlay_t *o = &vr.overlays[vr.s.overlays++];
    memset(o, 0, sizeof *o);
    o->handle = vr.next_overlay++;
    strcpy(o->key, key);
    strcpy(o->name, name);
    o->width = 1;
    o->bounds[2] = o->bounds[3] = 1;
    vr.s.overlays_created++;
    *handle = o->handle;
    return OvNone;
}

EXPORT int32_t VROverlay_DestroyOverlay(uint64_t handle) {
    overlay_t *o = find_overlay(handle);
    if (!o) return OvInvalidHandle;
    int i = (int)(o - vr.overlays);
    memmove(o, o + 1, sizeof *o * (size_t)(vr.s.overlays - i - 1));
    vr.s.overlays--;
    vr.s.overlays_destroyed++;
    return OvNone;
}

#define WITH_OVERLAY overlay_t *o = find_overlay(handle); if (!o) return OvInvalidHandle;

EXPORT int32_t VROverlay_ShowOverlay(uint64_t handle) { WITH_OVERLAY o->visible = 1; return OvNone; }
EXPORT int32_t VROverlay_HideOverlay(uint64_t handle) { WITH_OVERLAY o->visible = 0; return OvNone; }

EXPORT int32_t VROverlay_SetOverlayWidthInMeters(uint64_t handle, float width) {
    WITH_OVERLAY
    if (!(width > 0)) return OvInvalidParameter;
    o->width = width;
    return OvNone;
}

EXPORT int32_t VROverlay_SetOverlaySortOrder(uint64_t handle, uint32_t order) {
    WITH_OVERLAY o->sort_order = order; return OvNone;
}

EXPORT int32_t VROverlay_SetOverlayFlag(uint64_t handle, uint32_t flag, int32_t enabled) {
    WITH_OVERLAY
    o->flags = enabled ? o->flags | flag : o->flags & ~flag;
    return OvNone;
}

EXPORT int32_t VROverlay_SetOverlayTextureBounds(uint64_t handle, const bounds_t *b) {
    WITH_OVERLAY
    o->bounds[0] = b->u_min; o->bounds[1] = b->v_min; o->bounds[2] = b->u_max; o->bounds[3] = b->v_max;
    return OvNone;
}

EXPORT int32_t VROverlay_SetOverlayTransformAbsolute(uint64_t handle, int32_t origin, const mat34 *m) {
    WITH_OVERLAY
    memcpy(o->transform, m->m, sizeof m->m);
    o->origin = origin;
    o->has_transform = 1;
    return OvNone;
}

EXPORT int32_t VROverlay_SetOverlayTexture(uint64_t handle, const texture_t *texture) {
    WITH_OVERLAY
    if (!texture->handle) return OvInvalidTexture;
    o->texture = (uint64_t)(uintptr_t)texture->handle;
    o->texture_sets++;
    vr.s.overlay_texture_sets++;
    return OvNone;
}

// ---- host controls ----

EXPORT void host_vr_set_present(int32_t present) { ensure(); vr.s.present = present != 0; }
EXPORT void host_vr_set_render_size(uint32_t w, uint32_t h) { ensure(); vr.width = w; vr.height = h; }
EXPORT void host_vr_set_projection(int32_t eye, float l, float r, float t, float b) {
    ensure();
    set_projection(eye == 1, l, r, t, b);
}
EXPORT void host_vr_set_pose(const float *m12) { ensure(); memcpy(vr.head.m, m12, sizeof(float) * 12); }
EXPORT void host_vr_set_pose_valid(int32_t valid) { ensure(); vr.head_valid = valid != 0; }
EXPORT void host_vr_set_clock(double seconds) { ensure(); vr.clock_set = 1; vr.clock = seconds; }

// Events reach a connected application only; returns 0 when none is connected or the queue is full.
EXPORT int32_t host_vr_queue_event(uint32_t type, uint32_t device) {
    ensure();
    if (!vr.s.initialized || vr.event_count == MAX_EVENTS) return 0;
    int i = (vr.event_head + vr.event_count) % MAX_EVENTS;
    vr.events[i].type = type;
    vr.events[i].device = device;
    vr.events[i].time = now();
    vr.s.events_pending = ++vr.event_count;
    return 1;
}

EXPORT void host_vr_state(host_state_t *out) { ensure(); *out = vr.s; }

EXPORT int32_t host_vr_overlay(int32_t index, overlay_t *out) {
    ensure();
    if (index < 0 || index >= vr.s.overlays) return 0;
    *out = vr.overlays[index];
    return 1;
}
