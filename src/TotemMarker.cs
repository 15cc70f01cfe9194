/*
 * Runs the totem's save-from-death visuals and keeps the item's price pinned. TotemItemMarker asks
 * the plugin to enforce the price every frame until the item is consumed. TotemEffectClip.Load
 * reads per-frame plane poses from a CSV. TotemEffectDriver.Initialize takes that clip, the
 * planes, a material and an MP4 path, then prepares a VideoPlayer. Each decoded frame is copied to
 * a CPU texture, and alpha is derived from its brightness so black becomes transparent. Update
 * interpolates the planes from the video's clock, and every end path (clip done, player error,
 * copy failure, preparation timeout) goes through FinishEffect, which destroys the object, and
 * OnDestroy frees the video resources.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using BepInEx.Logging;

namespace FanTotemOfImmortality
{
    public sealed class TotemItemMarker : MonoBehaviour
    {
        /// <summary>
        /// Once set, LateUpdate stops calling the price enforcement for this item.
        /// </summary>
        public bool Consumed;
        public bool PriceLockCorrectionLogged;
        public bool PriceLockNoValuableLogged;

        /// <summary>
        /// Runs in LateUpdate so the enforced price is the last value written in the frame.
        /// </summary>
        void LateUpdate() { if (!Consumed) TotemOfImmortalityPlugin.EnforceMarkerPrice(this); }
    }

    /// <summary>
    /// Keyframed poses for up to four planes, keyed by frame number, with the frame range and
    /// playback rate taken from the file header.
    /// </summary>
    public sealed class TotemEffectClip
    {
        public int FrameStart, FrameEnd;
        public float FramesPerSecond = 24f;
        public int PlaneCount = 4;
        /// <summary>
        /// Each value holds one pose per plane index; a slot that no row filled keeps the struct's
        /// default pose.
        /// </summary>
        public readonly Dictionary<int, TotemEffectPose[]> Frames = new Dictionary<int, TotemEffectPose[]>();

        /// <summary>
        /// Returns null when the file is missing, holds no pose rows or throws while parsing, so
        /// callers must handle a null clip.
        /// </summary>
        public static TotemEffectClip Load(string path, ManualLogSource log)
        {
            if (!File.Exists(path)) { log.LogWarning("totem_effect.csv is missing; a procedural fallback effect will be used."); return null; }
            try
            {
                TotemEffectClip clip = new TotemEffectClip();
                foreach (string raw in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Header lines look like "#frame_start=1,frame_end=40,fps=24"; pairs without
                    // exactly one '=' and unknown keys are ignored.
                    if (raw[0] == '#')
                    {
                        foreach (string kv in raw.Substring(1).Split(','))
                        {
                            string[] p = kv.Split('=');
                            if (p.Length != 2) continue;
                            string key = p[0].Trim(), value = p[1].Trim();
                            // A failed TryParse sets the field to zero, so "fps=abc" yields 0,
                            // which the check after the loop turns back into 24.
                            if (key == "frame_start") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out clip.FrameStart);
                            else if (key == "frame_end") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out clip.FrameEnd);
                            else if (key == "fps") float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out clip.FramesPerSecond);
                            else if (key == "planes") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out clip.PlaneCount);
                        }
                        continue;
                    }
                    // Pose rows hold frame, plane, position xyz, rotation xyzw and scale xyz;
                    // fields past the twelfth are ignored.
                    string[] f = raw.Split(',');
                    if (f.Length < 12) continue;
                    // A non-numeric frame or plane throws here and the catch rejects the whole
                    // file.
                    int frame = int.Parse(f[0], CultureInfo.InvariantCulture), plane = int.Parse(f[1], CultureInfo.InvariantCulture);
                    TotemEffectPose[] planes;
                    // The frame entry is created before the plane index is checked, so a row with
                    // plane 7 still adds an empty frame.
                    if (!clip.Frames.TryGetValue(frame, out planes)) { planes = new TotemEffectPose[4]; clip.Frames.Add(frame, planes); }
                    // Valid plane indices are 0 to 3, whatever the header's planes value says.
                    if (plane < 0 || plane >= planes.Length) continue;
                    planes[plane] = new TotemEffectPose
                    {
                        Position = new Vector3(Parse(f[2]), Parse(f[3]), Parse(f[4])),
                        Rotation = new Quaternion(Parse(f[5]), Parse(f[6]), Parse(f[7]), Parse(f[8])),
                        Scale = new Vector3(Parse(f[9]), Parse(f[10]), Parse(f[11]))
                    };
                }
                if (clip.Frames.Count == 0) return null;
                // Recomputes the range from the keys only when the header's end is below its
                // start: header start 10, end 5, keys 1 to 40 gives start 1 (the first key below
                // 10) and end 40.
                if (clip.FrameEnd < clip.FrameStart)
                    foreach (int frame in clip.Frames.Keys) { if (clip.FrameStart == 0 || frame < clip.FrameStart) clip.FrameStart = frame; if (frame > clip.FrameEnd) clip.FrameEnd = frame; }
                // "planes=0" or a failed parse becomes 1, and anything above 4 becomes 4.
                clip.PlaneCount = Mathf.Clamp(clip.PlaneCount, 1, 4);
                if (clip.FramesPerSecond <= 0.01f) clip.FramesPerSecond = 24f;
                log.LogInfo("Loaded Blender effect animation frames " + clip.FrameStart + "-" + clip.FrameEnd + " at " + clip.FramesPerSecond + " FPS.");
                return clip;
            }
            catch (Exception exception) { log.LogWarning("Could not read the Blender effect animation: " + exception.Message); return null; }
        }

        /// <summary>
        /// Invariant culture keeps "1.5" parsing the same on machines that use a comma as the
        /// decimal separator.
        /// </summary>
        static float Parse(string value) { return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }

    public struct TotemEffectPose { public Vector3 Position; public Quaternion Rotation; public Vector3 Scale; }

    /// <summary>
    /// Lives on its own GameObject; destroying that object is how every end path stops the effect.
    /// </summary>
    public sealed class TotemEffectDriver : MonoBehaviour
    {
        private const int VideoWidth = 512;
        private const int VideoHeight = 288;
        /// <summary>
        /// Luminance at or below this value is fully transparent, and at or above
        /// FullOpacityThreshold it is fully opaque.
        /// </summary>
        private const float BlackThreshold = 0.025f;
        private const float FullOpacityThreshold = 0.12f;
        /// <summary>
        /// Measured in unscaled time, so a paused or slowed game still times out.
        /// </summary>
        private const float PrepareTimeoutSeconds = 15f;

        private Transform[] animatedPlanes;
        private TotemEffectClip clip;
        private Material effectMaterial;
        private string videoPath;
        private VideoPlayer videoPlayer;
        private RenderTexture videoTexture;
        private Texture2D keyedFrameTexture;
        private float prepareStartedAt;
        private float videoDuration;
        /// <summary>
        /// Starts at -1 so the first frame, index 0, is never mistaken for a repeat.
        /// </summary>
        private long lastProcessedFrame = -1L;
        private bool prepared;
        /// <summary>
        /// Set by FinishEffect; the callbacks check it because Destroy only takes effect later in
        /// the frame.
        /// </summary>
        private bool finishing;
        private bool firstFrameProcessed;

        /// <summary>
        /// The order matters: textures first, then the player, with handlers attached before
        /// Prepare, which runs last so no callback is missed.
        /// </summary>
        public void Initialize(Transform[] planes, TotemEffectClip effectClip, Material material, string mp4Path, float requestedDuration)
        {
            animatedPlanes = planes;
            clip = effectClip;
            effectMaterial = material;
            videoPath = mp4Path;
            firstFrameProcessed = false;
            // A requested duration of 0.2 is raised to 0.5; OnVideoPrepared replaces it with the
            // real clip length when one is reported.
            videoDuration = Mathf.Max(0.5f, requestedDuration);
            prepareStartedAt = Time.unscaledTime;

            // The MP4 is decoded into a RenderTexture; its black backdrop is
            // converted into transparency per frame.
            videoTexture = new RenderTexture(VideoWidth, VideoHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            videoTexture.name = "TotemOriginalMP4_RenderTexture";
            videoTexture.filterMode = FilterMode.Bilinear;
            videoTexture.wrapMode = TextureWrapMode.Clamp;
            videoTexture.useMipMap = false;
            videoTexture.autoGenerateMips = false;
            videoTexture.Create();
            keyedFrameTexture = new Texture2D(VideoWidth, VideoHeight, TextureFormat.RGBA32, false, false);
            keyedFrameTexture.name = "TotemOriginalMP4_KeyedLiveFrame";
            keyedFrameTexture.filterMode = FilterMode.Bilinear;
            keyedFrameTexture.wrapMode = TextureWrapMode.Clamp;
            // A new Color32 array is all zeros, so the texture starts fully transparent.
            keyedFrameTexture.SetPixels32(new Color32[VideoWidth * VideoHeight]);
            keyedFrameTexture.Apply(false, false);

            videoPlayer = gameObject.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.source = VideoSource.Url;
            // VideoPlayer takes a URL, so the path is made absolute and converted to a file URI.
            videoPlayer.url = new Uri(Path.GetFullPath(videoPath)).AbsoluteUri;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.targetTexture = videoTexture;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            videoPlayer.isLooping = false;
            videoPlayer.waitForFirstFrame = true;
            videoPlayer.skipOnDrop = false;
            // Needed for frameReady to fire at all, and the keying depends on that event.
            videoPlayer.sendFrameReadyEvents = true;
            // Video time follows scaled game time, so Update's reading of videoPlayer.time stays
            // in step with the game.
            videoPlayer.timeUpdateMode = VideoTimeUpdateMode.GameTime;
            videoPlayer.prepareCompleted += OnVideoPrepared;
            videoPlayer.frameReady += OnVideoFrameReady;
            videoPlayer.errorReceived += OnVideoError;
            videoPlayer.loopPointReached += OnVideoFinished;

            // Do not take over the 3D planes until the first MP4 frame has been
            // alpha-keyed. This avoids a decoded black opaque frame replacing the
            // procedural fallback while the VideoPlayer is preparing.
            if (effectMaterial != null) effectMaterial.mainTexture = keyedFrameTexture;
            // Places the planes at the clip's first pose and activates their objects; their
            // MeshRenderers are only switched on in OnVideoFrameReady.
            UpdateBlenderPlanes(0f);
            Debug.Log("[TotemEffect] Preparing original MP4 through Unity VideoPlayer: " + videoPlayer.url + "; target=" + VideoWidth + "x" + VideoHeight + "; per-frame Blender alpha ramp=" + BlackThreshold.ToString("F3", CultureInfo.InvariantCulture) + ".." + FullOpacityThreshold.ToString("F2", CultureInfo.InvariantCulture) + "; planes=" + (animatedPlanes == null ? 0 : animatedPlanes.Length) + ".");
            videoPlayer.Prepare();
        }

        private void OnVideoPrepared(VideoPlayer source)
        {
            // The `this == null` test uses Unity's destroyed-object check, covering a callback
            // that arrives after destruction.
            if (source == null || finishing || this == null) return;
            prepared = true;
            // Lengths of 0.05 s or less are treated as unknown and the requested duration is kept.
            if (source.length > 0.05) videoDuration = (float)source.length;
            source.Play();
            UpdateBlenderPlanes(0f);
            Debug.Log("[TotemEffect] Original MP4 prepared and playing: " + source.width + "x" + source.height + "; frames=" + source.frameCount + "; fps=" + source.frameRate.ToString("F2", CultureInfo.InvariantCulture) + "; duration=" + source.length.ToString("F3", CultureInfo.InvariantCulture) + "s; live alpha-key texture=" + VideoWidth + "x" + VideoHeight + ".");
        }

        /// <summary>
        /// Copies the decoded frame to the CPU, recomputes each pixel's alpha from its luminance,
        /// and uploads the result; any failure ends the effect.
        /// </summary>
        private void OnVideoFrameReady(VideoPlayer source, long frameIndex)
        {
            if (source == null || finishing || videoTexture == null || keyedFrameTexture == null || effectMaterial == null) return;
            if (frameIndex == lastProcessedFrame) return;

            // ReadPixels reads from whichever RenderTexture is active, so it is switched and
            // restored in finally even when the copy throws.
            RenderTexture previousActive = RenderTexture.active;
            try
            {
                RenderTexture.active = videoTexture;
                keyedFrameTexture.ReadPixels(new Rect(0f, 0f, VideoWidth, VideoHeight), 0, 0, false);
            }
            catch (Exception exception)
            {
                Debug.LogError("[TotemEffect] Could not copy decoded MP4 frame " + frameIndex + " from RenderTexture: " + exception.Message);
                FinishEffect();
                return;
            }
            finally { RenderTexture.active = previousActive; }

            try
            {
                Color32[] pixels = keyedFrameTexture.GetPixels32();
                // Width of the fade band: 0.12 − 0.025 = 0.095.
                float ramp = FullOpacityThreshold - BlackThreshold;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 source32 = pixels[i];
                    // Rec. 709 luma weights, scaled to the 0 to 1 range.
                    float luminance = (0.2126f * source32.r + 0.7152f * source32.g + 0.0722f * source32.b) / 255f;
                    float linear = Mathf.Clamp01((luminance - BlackThreshold) / ramp);
                    // Smoothstep eases the alpha: luminance 0.0725 gives linear (0.0725 − 0.025) /
                    // 0.095 = 0.5, alpha 0.5 and a byte of 128.
                    float alpha = linear * linear * (3f - 2f * linear);
                    // Only alpha changes; the RGB values stay as decoded.
                    source32.a = (byte)Mathf.RoundToInt(alpha * 255f);
                    pixels[i] = source32;
                }
                keyedFrameTexture.SetPixels32(pixels);
                keyedFrameTexture.Apply(false, false);
                effectMaterial.mainTexture = keyedFrameTexture;
                lastProcessedFrame = frameIndex;

                // Renderers are switched on exactly once, after the first keyed upload.
                if (!firstFrameProcessed)
                {
                    firstFrameProcessed = true;
                    if (animatedPlanes != null)
                        for (int i = 0; i < animatedPlanes.Length; i++)
                        {
                            if (animatedPlanes[i] == null) continue;
                            MeshRenderer renderer = animatedPlanes[i].GetComponent<MeshRenderer>();
                            if (renderer != null) renderer.enabled = true;
                        }
                    Debug.Log("[TotemEffect] First MP4 frame alpha-keyed; enabled the four 3D planes only after the keyed texture was ready.");
                }
            }
            catch (Exception exception)
            {
                Debug.LogError("[TotemEffect] Could not apply the Blender alpha ramp to MP4 frame " + frameIndex + ": " + exception);
                FinishEffect();
            }
        }

        private void OnVideoError(VideoPlayer source, string message)
        {
            Debug.LogError("[TotemEffect] Unity VideoPlayer error for '" + videoPath + "': " + message);
            FinishEffect();
        }

        private void OnVideoFinished(VideoPlayer source)
        {
            Debug.Log("[TotemEffect] Original MP4 playback reached the final frame.");
            FinishEffect();
        }

        /// <summary>
        /// Before preparation only the timeout is checked; afterwards the video's clock drives the
        /// planes and the end of playback.
        /// </summary>
        private void Update()
        {
            if (finishing) return;
            if (!prepared)
            {
                // Whether the MP4 is missing or unsupported, the item must still
                // be consumed predictably after roughly the normal animation window.
                if (Time.unscaledTime - prepareStartedAt > PrepareTimeoutSeconds)
                {
                    Debug.LogError("[TotemEffect] VideoPlayer did not prepare the MP4 within " + PrepareTimeoutSeconds + " seconds. Check Unity VideoModule and H.264 playback support.");
                    FinishEffect();
                }
                return;
            }

            float elapsed = (float)videoPlayer.time;
            UpdateBlenderPlanes(elapsed);
            // Ends slightly before the reported length: a 3.0 s clip finishes at 2.97 s, even if
            // loopPointReached has not fired yet.
            if (videoDuration > 0.05f && elapsed >= videoDuration - 0.03f) FinishEffect();
        }

        /// <summary>
        /// Safe to call repeatedly, from several callbacks in one frame, because only the first
        /// call acts.
        /// </summary>
        private void FinishEffect()
        {
            if (finishing) return;
            finishing = true;
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Unsubscribing first keeps a late event from reaching a half-destroyed driver.
        /// </summary>
        private void OnDestroy()
        {
            if (videoPlayer != null)
            {
                videoPlayer.prepareCompleted -= OnVideoPrepared;
                videoPlayer.frameReady -= OnVideoFrameReady;
                videoPlayer.errorReceived -= OnVideoError;
                videoPlayer.loopPointReached -= OnVideoFinished;
                videoPlayer.Stop();
                videoPlayer.targetTexture = null;
            }
            if (videoTexture != null)
            {
                videoTexture.Release();
                UnityEngine.Object.Destroy(videoTexture);
            }
            if (keyedFrameTexture != null) UnityEngine.Object.Destroy(keyedFrameTexture);
            // The driver owns the material handed to Initialize and destroys it with the effect.
            if (effectMaterial != null) UnityEngine.Object.Destroy(effectMaterial);
        }

        /// <summary>
        /// Maps elapsed seconds to a fractional frame and blends the two neighbouring keyframes for
        /// each plane.
        /// </summary>
        private void UpdateBlenderPlanes(float elapsed)
        {
            if (animatedPlanes == null || animatedPlanes.Length == 0 || clip == null || clip.Frames.Count == 0) return;
            // With FrameStart 1 and 24 fps, 0.52 s gives offset 13.48, so frame 13 is blended
            // toward 14 with t 0.48.
            float offset = clip.FrameStart + elapsed * clip.FramesPerSecond;
            int first = Mathf.Clamp(Mathf.FloorToInt(offset), clip.FrameStart, clip.FrameEnd);
            int second = Mathf.Min(clip.FrameEnd, first + 1);
            // Past the last frame both keys clamp to FrameEnd and t is zero, so the planes hold
            // the final pose.
            float t = offset >= clip.FrameEnd ? 0f : Mathf.Clamp01(offset - first);
            TotemEffectPose[] a, b;
            // If either keyframe is absent from the file, this update leaves every plane where it
            // was.
            if (!clip.Frames.TryGetValue(first, out a) || !clip.Frames.TryGetValue(second, out b)) return;
            for (int plane = 0; plane < animatedPlanes.Length && plane < a.Length; plane++)
            {
                Transform transform = animatedPlanes[plane];
                if (transform == null) continue;
                TotemEffectPose pa = a[plane], pb = b[plane];
                transform.gameObject.SetActive(true);
                transform.localPosition = Vector3.Lerp(pa.Position, pb.Position, t);
                transform.localRotation = Quaternion.Slerp(pa.Rotation, pb.Rotation, t);
                Vector3 scale = Vector3.Lerp(pa.Scale, pb.Scale, t);
                // The interpolated x and z scale are multiplied by the plugin's plane display
                // multiplier, and y is used unchanged.
                transform.localScale = new Vector3(scale.x * TotemOfImmortalityPlugin.EffectPlaneDisplayMultiplier, scale.y, scale.z * TotemOfImmortalityPlugin.EffectPlaneDisplayMultiplier);
            }
        }
    }
}
