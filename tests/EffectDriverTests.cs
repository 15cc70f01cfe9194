/*
 * Rules of the plug-in's TotemEffectDriver, run on the engine stand-in in this process: the
 * luminance-to-alpha key of a video frame, the planes blended between two CSV frames and held at
 * the last, and the end of the effect at the video's length or on a player error.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    /// <summary>
    /// Tests in one named xUnit collection never run in parallel with each other, so these tests
    /// step the engine loop through the static EngineLoop calls one at a time.
    /// </summary>
    [Collection("Engine")]
    public class EffectDriverTests
    {
        /// <summary>
        /// The length test expects this file to end between 1.9 and 2.1 seconds of play, since the
        /// effect must still exist at 1.9 and be gone by 2.1.
        /// </summary>
        private static readonly string Video = Path.Combine(System.AppContext.BaseDirectory, "effect_video.mp4");

        /// <summary>
        /// Builds four child planes with their renderers off, then attaches the driver; the tests
        /// then fetch the VideoPlayer and its target texture from the root.
        /// </summary>
        private static Transform[] StartEffect(GameObject root, TotemEffectClip clip, Material material, string video)
        {
            Transform[] planes = new Transform[4];
            for (int i = 0; i < planes.Length; i++)
            {
                GameObject plane = new GameObject("Plane " + i);
                plane.transform.SetParent(root.transform, false);
                // Starting hidden lets the keying test see the driver switch the renderer on only
                // after a keyed frame.
                plane.AddComponent<MeshRenderer>().enabled = false;
                planes[i] = plane.transform;
            }
            root.AddComponent<TotemEffectDriver>().Initialize(planes, clip, material, video, 5f);
            return planes;
        }

        /// <summary>
        /// Two poses one second apart at 1 fps, so at clip time t a plane sits at y = t with y
        /// scale 1 + 2t; for example, at t = 0.5 that gives y 0.5 and y scale 2.
        /// </summary>
        private static TotemEffectClip TwoFrameClip()
        {
            TotemEffectClip clip = new TotemEffectClip { FrameStart = 1, FrameEnd = 2, FramesPerSecond = 1f };
            clip.Frames[1] = new TotemEffectPose[4];
            clip.Frames[2] = new TotemEffectPose[4];
            for (int i = 0; i < 4; i++)
            {
                clip.Frames[1][i] = new TotemEffectPose { Position = Vector3.zero, Rotation = Quaternion.identity, Scale = Vector3.one };
                // The blend test expects x and z scale to come out as 6 while y follows this pose,
                // so only the y scale of 3 is checked against the clip.
                clip.Frames[2][i] = new TotemEffectPose { Position = Vector3.up, Rotation = Quaternion.identity, Scale = new Vector3(1f, 3f, 1f) };
            }
            return clip;
        }

        [Fact]
        public void KeysAlphaFromLuminanceAndShowsThePlanesAfterTheFirstFrame()
        {
            GameObject root = new GameObject("Keying Test");
            Material material = new Material(Shader.Find("Unlit/Transparent"));
            Transform[] planes = StartEffect(root, TwoFrameClip(), material, Video);
            // The test writes its pixels straight into the player's target texture, standing in
            // for a decoded video frame.
            RenderTexture frame = root.GetComponent<VideoPlayer>().targetTexture;
            Color32[] pixels = new Color32[frame.width * frame.height];
            pixels[0] = new Color32(0, 0, 0, 255);
            // Source alpha is ignored: this white pixel has alpha 0 yet is expected to come out
            // fully opaque.
            pixels[1] = new Color32(255, 255, 255, 0);
            // A dim, mostly blue pixel is expected to get alpha 128 while its blue channel stays
            // 55, so the colour channels pass through unchanged.
            pixels[2] = new Color32(1, 20, 55, 0);
            frame.SetPixels32(pixels);

            // After one frame the planes are still hidden; the keyed texture and the shown
            // renderer are checked only after the second frame.
            EngineLoop.RunFrame();
            Assert.False(planes[0].GetComponent<MeshRenderer>().enabled);
            EngineLoop.RunFrame();

            // The cast requires the driver to have put a Texture2D on the material.
            Color32[] keyed = ((Texture2D)material.mainTexture).GetPixels32();
            Assert.Equal(0, keyed[0].a);
            Assert.Equal(255, keyed[1].a);
            Assert.Equal(128, keyed[2].a);
            Assert.Equal(55, keyed[2].b);
            Assert.True(planes[0].GetComponent<MeshRenderer>().enabled);
            Object.DestroyImmediate(root);
        }

        [Fact]
        public void BlendsBetweenTwoFramesThenHoldsTheLastPose()
        {
            GameObject root = new GameObject("Blending Test");
            Transform[] planes = StartEffect(root, TwoFrameClip(), new Material(Shader.Find("Unlit/Transparent")), Video);
            VideoPlayer player = root.GetComponent<VideoPlayer>();
            // The pose set during the next frame matches the player time read before that frame,
            // so the expected values are derived from elapsed rather than from a fixed number.
            EngineLoop.RunSeconds(0.5f);

            double elapsed = player.time;
            EngineLoop.RunFrame();
            Assert.Equal((float)elapsed, planes[2].localPosition.y, 4);
            Assert.Equal(6f, planes[2].localScale.x, 4);
            Assert.Equal(1f + 2f * (float)elapsed, planes[2].localScale.y, 4);

            // Past the second pose at one second of clip time, the planes hold the last pose
            // instead of extrapolating.
            EngineLoop.RunSeconds(1f);
            Assert.True(player.time > 1.2);
            Assert.Equal(1f, planes[2].localPosition.y, 4);
            Assert.Equal(new Vector3(6f, 3f, 6f), planes[2].localScale);
            Object.DestroyImmediate(root);
        }

        [Fact]
        public void EndsAtTheVideosLengthOrOnAPlayerError()
        {
            GameObject played = new GameObject("Length Test");
            StartEffect(played, TwoFrameClip(), new Material(Shader.Find("Unlit/Transparent")), Video);
            EngineLoop.RunSeconds(1.9f);
            // The destroyed root compares equal to null through the engine's object equality, so
            // these checks tell whether the driver has already ended the effect.
            Assert.True(played != null);
            EngineLoop.RunSeconds(0.2f);
            Assert.True(played == null);

            string notAVideo = Path.GetTempFileName();
            File.WriteAllText(notAVideo, "not a movie");
            GameObject failed = new GameObject("Error Test");
            StartEffect(failed, TwoFrameClip(), new Material(Shader.Find("Unlit/Transparent")), notAVideo);
            EngineLoop.RunFrame();
            // The file is removed only after the frame has run, so the player meets the bad
            // content rather than a missing path.
            File.Delete(notAVideo);
            Assert.True(failed == null);
        }
    }
}
