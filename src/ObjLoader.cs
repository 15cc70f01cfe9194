/*
 * Turns a Wavefront OBJ file into a Unity mesh sized to fit a requested dimension. Position,
 * texture-coordinate and normal lines are gathered into pools. Each face corner then becomes its
 * own output vertex, and each polygon is fanned into triangles. After reading, the model is scaled
 * so its largest extent equals targetSize, centred on X and Z, and shifted so its lowest point
 * sits at Y zero. Corners without UVs get a planar projection. File normals are kept only if every
 * corner had one; otherwise Unity recalculates them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace FanTotemOfImmortality
{
    internal static class ObjLoader
    {
        public static Result Load(string path, float targetSize)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Totem OBJ model was not found.", path);
            }

            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var inputNormals = new List<Vector3>();
            var outputVertices = new List<Vector3>();
            var outputUvs = new List<Vector2>();
            var outputNormals = new List<Vector3>();
            var outputTriangles = new List<int>();
            var outputHasUv = new List<bool>();
            // Starts true and is cleared by any corner lacking a valid normal, so a single missing
            // normal makes the whole mesh use recalculated normals.
            var hasFaceNormals = true;

            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                // Trimming first lets indented lines match the prefixes below; blank and comment
                // lines are skipped.
                if (line.Length == 0 || line[0] == '#') continue;

                if (line.StartsWith("v ", StringComparison.Ordinal))
                {
                    string[] parts = SplitTokens(line);
                    // Shorter lines are ignored, while a non-numeric token makes Parse throw a
                    // FormatException that ends the load.
                    if (parts.Length >= 4)
                    {
                        positions.Add(new Vector3(Parse(parts[1]), Parse(parts[2]), Parse(parts[3])));
                    }
                    continue;
                }

                if (line.StartsWith("vt ", StringComparison.Ordinal))
                {
                    string[] parts = SplitTokens(line);
                    if (parts.Length >= 3)
                    {
                        uvs.Add(new Vector2(Parse(parts[1]), Parse(parts[2])));
                    }
                    continue;
                }

                if (line.StartsWith("vn ", StringComparison.Ordinal))
                {
                    string[] parts = SplitTokens(line);
                    if (parts.Length >= 4)
                    {
                        inputNormals.Add(new Vector3(Parse(parts[1]), Parse(parts[2]), Parse(parts[3])));
                    }
                    continue;
                }

                if (!line.StartsWith("f ", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] faceTokens = SplitTokens(line);
                // A face needs the keyword plus at least three corner tokens.
                if (faceTokens.Length < 4) continue;

                var face = new List<int>();
                for (int i = 1; i < faceTokens.Length; i++)
                {
                    string[] fields = faceTokens[i].Split('/');
                    if (fields.Length == 0 || string.IsNullOrEmpty(fields[0])) continue;

                    // Indices resolve against the counts read so far, so a negative index refers
                    // back from the current point in the file.
                    int positionIndex = ResolveIndex(fields[0], positions.Count);
                    if (positionIndex < 0 || positionIndex >= positions.Count) continue;

                    Vector3 sourcePosition = positions[positionIndex];
                    // Corners are never shared between faces, so a cube of six quads yields 24
                    // vertices. This lets each corner carry its own UV and normal.
                    outputVertices.Add(sourcePosition);
                    int outputIndex = outputVertices.Count - 1;
                    face.Add(outputIndex);

                    bool hasUv = false;
                    Vector2 uv = Vector2.zero;
                    if (fields.Length > 1 && !string.IsNullOrEmpty(fields[1]))
                    {
                        int uvIndex = ResolveIndex(fields[1], uvs.Count);
                        if (uvIndex >= 0 && uvIndex < uvs.Count)
                        {
                            uv = uvs[uvIndex];
                            hasUv = true;
                        }
                    }
                    // outputUvs, outputHasUv and outputNormals each gain exactly one entry per
                    // corner, keeping them index-aligned with outputVertices.
                    outputUvs.Add(uv);
                    outputHasUv.Add(hasUv);

                    bool hasNormal = false;
                    Vector3 normal = Vector3.zero;
                    if (fields.Length > 2 && !string.IsNullOrEmpty(fields[2]))
                    {
                        int normalIndex = ResolveIndex(fields[2], inputNormals.Count);
                        if (normalIndex >= 0 && normalIndex < inputNormals.Count)
                        {
                            normal = inputNormals[normalIndex];
                            hasNormal = true;
                        }
                    }

                    if (!hasNormal)
                    {
                        hasFaceNormals = false;
                    }
                    outputNormals.Add(normal);
                }

                // Fan triangulation: corners a,b,c,d give (a,b,c) and (a,c,d). If skipped corners
                // leave fewer than three, the face adds vertices but no triangles.
                for (int i = 1; i + 1 < face.Count; i++)
                {
                    outputTriangles.Add(face[0]);
                    outputTriangles.Add(face[i]);
                    outputTriangles.Add(face[i + 1]);
                }
            }

            if (outputVertices.Count < 3 || outputTriangles.Count < 3)
            {
                throw new InvalidDataException("The exported OBJ does not contain usable faces.");
            }

            Vector3 min = outputVertices[0];
            Vector3 max = outputVertices[0];
            for (int i = 1; i < outputVertices.Count; i++)
            {
                min = Vector3.Min(min, outputVertices[i]);
                max = Vector3.Max(max, outputVertices[i]);
            }

            Vector3 originalSize = max - min;
            float largestAxis = Mathf.Max(originalSize.x, Mathf.Max(originalSize.y, originalSize.z));
            // When every point coincides, the divisor falls back to 1, so scale equals targetSize.
            if (largestAxis < 0.0001f) largestAxis = 1.0f;

            // Example: extents (2,4,1) with targetSize 1 give scale 0.25, and the model becomes
            // 0.5 by 1 by 0.25.
            float scale = targetSize / largestAxis;
            Vector3 center = (min + max) * 0.5f;

            for (int i = 0; i < outputVertices.Count; i++)
            {
                Vector3 p = outputVertices[i];
                // With min.y 1 and max.y 5, Y runs from 0 to 4·scale, so the model rests on the
                // ground plane.
                outputVertices[i] = new Vector3((p.x - center.x) * scale, (p.y - min.y) * scale, (p.z - center.z) * scale);
                if (!outputHasUv[i])
                {
                    // The projection uses the unscaled point, mapping the XY bounding box onto
                    // 0..1; a flat axis gets 0.5.
                    float u = originalSize.x > 0.0001f ? (p.x - min.x) / originalSize.x : 0.5f;
                    float v = originalSize.y > 0.0001f ? (p.y - min.y) / originalSize.y : 0.5f;
                    outputUvs[i] = new Vector2(u, v);
                }
            }

            var mesh = new Mesh();
            mesh.name = "TotemOfImmortalityMesh";
            // Every corner is its own vertex, so a large model needs 32-bit indices.
            if (outputVertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = outputVertices.ToArray();
            mesh.uv = outputUvs.ToArray();
            mesh.triangles = outputTriangles.ToArray();

            if (hasFaceNormals && outputNormals.Count == outputVertices.Count)
            {
                mesh.normals = outputNormals.ToArray();
            }
            else
            {
                mesh.RecalculateNormals();
            }
            // Bounds are recomputed after the vertices change, so Size reports the scaled extents
            // rather than the file's.
            mesh.RecalculateBounds();

            return new Result { Mesh = mesh, Size = mesh.bounds.size };
        }

        private static string[] SplitTokens(string line)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs of
            // spaces or tabs.
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private static float Parse(string value)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the system locale is.
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        private static int ResolveIndex(string text, int count)
        {
            int raw;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
            {
                return -1;
            }
            // OBJ indices are 1-based, so 3 becomes 2. A negative index counts back from the end:
            // -1 with count 10 gives 9. Zero yields count, which the callers' range checks reject.
            return raw > 0 ? raw - 1 : count + raw;
        }

        /// <summary>
        /// Returned to callers so they can use the mesh's final dimensions without reading its
        /// bounds again.
        /// </summary>
        internal sealed class Result
        {
            public Mesh Mesh;
            public Vector3 Size;
        }
    }
}
