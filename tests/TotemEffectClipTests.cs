/*
 * Rules of the plug-in's TotemEffectClip: header values, the recomputed frame range, the clamped
 * plane count, and the files it refuses.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    public class TotemEffectClipTests
    {
        /// <summary>
        /// The CSV goes to a uniquely named temporary file that is deleted in finally; its load
        /// messages go to a standalone log source.
        /// </summary>
        private static TotemEffectClip Load(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(path, text);
            try
            {
                return TotemEffectClip.Load(path, new ManualLogSource("Test"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReadsHeaderValuesAndPoseRows()
        {
            // Header keys follow a # and are separated by commas; each row holds the frame, the
            // plane index, the position, four more values and then the scale.
            TotemEffectClip clip = Load("#frame_start=2,frame_end=3,fps=12,planes=3\n2,1,0.5,1,2,0,0,0,1,1,2,3\n3,1,0,0,0,0,0,0,1,1,1,1\n");

            Assert.Equal(2, clip.FrameStart);
            Assert.Equal(3, clip.FrameEnd);
            Assert.Equal(12f, clip.FramesPerSecond);
            Assert.Equal(3, clip.PlaneCount);
            TotemEffectPose pose = clip.Frames[2][1];
            Assert.Equal(new Vector3(0.5f, 1f, 2f), pose.Position);
            Assert.Equal(new Vector3(1f, 2f, 3f), pose.Scale);
        }

        [Fact]
        public void RecomputesTheRangeWhenTheHeaderEndIsBelowItsStart()
        {
            // An end of 5 below a start of 10 is discarded, and the range is taken from the rows'
            // frames instead, 1 to 40.
            TotemEffectClip clip = Load("#frame_start=10,frame_end=5\n1,0,0,0,0,0,0,0,1,1,1,1\n40,0,0,0,0,0,0,0,1,1,1,1\n");

            Assert.Equal(1, clip.FrameStart);
            Assert.Equal(40, clip.FrameEnd);
        }

        [Fact]
        public void ClampsThePlaneCountToOneThroughFour()
        {
            // A plane count of 0 rises to 1 and a count of 9 falls to 4.
            Assert.Equal(1, Load("#planes=0\n1,0,0,0,0,0,0,0,1,1,1,1\n").PlaneCount);
            Assert.Equal(4, Load("#planes=9\n1,0,0,0,0,0,0,0,1,1,1,1\n").PlaneCount);
        }

        [Fact]
        public void RefusesAFileWithoutPoseRowsOrWithABadRow()
        {
            // A header with only a three-field row, and a row whose frame is not a number, each
            // make Load return null.
            Assert.Null(Load("#frame_start=1,frame_end=2\n1,0,0\n"));
            Assert.Null(Load("1,0,0,0,0,0,0,0,1,1,1,1\nx,0,0,0,0,0,0,0,1,1,1,1\n"));
        }
    }
}
