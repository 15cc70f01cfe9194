/*
 * Rules of the plug-in's ObjLoader: scaling, centring and resting on the ground, fan
 * triangulation, index resolution, planar UVs, models past 16-bit indices and the error for a file
 * without faces.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    public class ObjLoaderTests
    {
        /// <summary>
        /// Each call writes a uniquely named temporary file and deletes it in finally, even when
        /// Load throws, as it does in the rejection test.
        /// </summary>
        private static ObjLoader.Result Load(string text, float targetSize)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(path, text);
            try
            {
                return ObjLoader.Load(path, targetSize);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ScalesLargestExtentToTargetCentresAndRestsOnGround()
        {
            // Extents are x 2, y 4 and z 1; the largest, 4, is scaled to the target of 1, so the
            // factor of 0.25 gives sizes 0.5, 1 and 0.25.
            ObjLoader.Result result = Load("v 1 1 1\nv 3 1 1\nv 3 5 2\nv 1 5 2\nf 1 2 3\nf 1 3 4\n", 1f);

            Assert.Equal(0.5f, result.Size.x, 4);
            Assert.Equal(1f, result.Size.y, 4);
            Assert.Equal(0.25f, result.Size.z, 4);
            Bounds bounds = result.Mesh.bounds;
            Assert.Equal(0f, bounds.min.y, 4);
            Assert.Equal(0f, bounds.center.x, 4);
            Assert.Equal(0f, bounds.center.z, 4);
        }

        [Fact]
        public void FansAQuadIntoTwoTrianglesWithOwnCorners()
        {
            // The indented face line still parses; the quad fans from its first corner into
            // (0,1,2) and (0,2,3), and each corner gets its own vertex.
            ObjLoader.Result result = Load("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n  f 1 2 3 4\n", 1f);

            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, result.Mesh.triangles);
            Assert.Equal(4, result.Mesh.vertices.Length);
        }

        [Fact]
        public void ResolvesNegativeIndicesAndSkipsOutOfRangeCorners()
        {
            // With four points, -3, -2 and -1 pick points 2 to 4; the second face keeps 3, 4 and
            // 1, so (9,9,9) sets a scale of 1/9, giving y values 1, 1/9 and 0.
            ObjLoader.Result result = Load("v 0 0 0\nv 9 9 9\nv 1 0 0\nv 0 1 0\nf -3 -2 -1\nf 0 3 9 4 1\n", 1f);

            // The first face takes the last three points; the second drops corners 0 and 9.
            Assert.Equal(6, result.Mesh.vertices.Length);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, result.Mesh.triangles);
            Vector3[] vertices = result.Mesh.vertices;
            Assert.Equal(1f, vertices[0].y, 4);
            Assert.Equal(1f / 9f, vertices[4].y, 4);
            Assert.Equal(0f, vertices[5].y, 4);
        }

        [Fact]
        public void ProjectsPlanarUvsOnlyForCornersWithoutOne()
        {
            // Only the first corner has a vt; (2,0) maps to (1,0) and (2,4) to (1,1), so planar
            // UVs are normalised over the x and y extent.
            ObjLoader.Result result = Load("v 0 0 0\nv 2 0 0\nv 2 4 0\nvt 0.9 0.8\nf 1/1 2 3\n", 1f);

            Vector2[] uv = result.Mesh.uv;
            Assert.Equal(0.9f, uv[0].x, 4);
            Assert.Equal(0.8f, uv[0].y, 4);
            Assert.Equal(1f, uv[1].x, 4);
            Assert.Equal(0f, uv[1].y, 4);
            Assert.Equal(1f, uv[2].x, 4);
            Assert.Equal(1f, uv[2].y, 4);
        }

        [Fact]
        public void KeepsEveryCornerOfAModelPastSixteenBitIndices()
        {
            var text = new System.Text.StringBuilder("v 0 0 0\nv 1 0 0\nv 0 1 0\n");
            // 21846 faces with three corners each make 65538 vertices, two more than 16-bit
            // indices can address.
            for (int i = 0; i < 21846; i++)
            {
                text.Append("f 1 2 3\n");
            }

            ObjLoader.Result result = Load(text.ToString(), 1f);

            Assert.Equal(65538, result.Mesh.vertices.Length);
            Assert.Equal(65538, result.Mesh.triangles.Length);
            Assert.Equal(1f, result.Size.y, 4);
        }

        [Fact]
        public void RejectsAFileWithoutUsableFaces()
        {
            // A two-corner face yields no triangle, so a file with no usable faces throws instead
            // of returning an empty mesh.
            Assert.Throws<InvalidDataException>(() => Load("v 0 0 0\nv 1 0 0\nv 1 1 0\nf 1 2\n", 1f));
        }
    }
}
