/*
 * Stand-in for the Unity engine's graphics types: Mesh (bounds and normals computed from its
 * arrays; 16-bit indices unless asked for 32-bit ones), textures holding pixel buffers (Texture2D,
 * RenderTexture and ReadPixels between them), ImageConversion.LoadImage decoding PNG with the
 * StbImageSharp package, Sprite, Shader (the built-in names the plug-in asks for, with the
 * properties each declares), Material, MeshFilter and the renderers. Nothing is drawn. Written
 * for this project's plug-in; it is not Unity's code.
 */
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private int[] triangleArray = new int[0];

        /// <summary>
        /// 16-bit indices unless the caller asks for 32-bit ones, as in Unity.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>
        /// More than 65535 vertices under 16-bit indices are refused with a logged error, and the
        /// mesh keeps its old array.
        /// </summary>
        public Vector3[] vertices
        {
            get { return vertexArray; }
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                    return;
                }
                vertexArray = value;
            }
        }

        public Vector2[] uv { get; set; } = new Vector2[0];

        /// <summary>
        /// Indices outside the vertex array are refused with a logged error, and the mesh keeps its
        /// old array.
        /// </summary>
        public int[] triangles
        {
            get { return triangleArray; }
            set
            {
                if (Array.Exists(value, index => index < 0 || index >= vertexArray.Length))
                {
                    Debug.LogError("Mesh.triangles: some indices are referencing out of bounds vertices.");
                    return;
                }
                triangleArray = value;
            }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertices[0];
            Vector3 max = vertices[0];
            foreach (Vector3 vertex in vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Each vertex gets the normalised sum of the normals of the triangles that use it.
        /// </summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                sums[triangles[i]] += face;
                sums[triangles[i + 1]] += face;
                sums[triangles[i + 2]] += face;
            }
            normals = Array.ConvertAll(sums, sum => sum.normalized);
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>
    /// Holds width by height pixels, row 0 at the bottom as in Unity.
    /// </summary>
    public class Texture : Object
    {
        protected Color32[] pixels;

        protected Texture(int width, int height)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new ArgumentException("SetPixels32 needs " + pixels.Length + " pixels.");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>
        /// Copies the rectangle from the active RenderTexture to (destX, destY) of this texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null)
            {
                throw new InvalidOperationException("ReadPixels was called with no active RenderTexture.");
            }
            for (int row = 0; row < (int)source.height; row++)
            {
                for (int column = 0; column < (int)source.width; column++)
                {
                    int sourceX = (int)source.x + column;
                    int sourceY = (int)source.y + row;
                    int targetX = destX + column;
                    int targetY = destY + row;
                    if (sourceX < active.width && sourceY < active.height && targetX < width && targetY < height)
                    {
                        pixels[targetY * width + targetX] = active.Pixel(sourceX, sourceY);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps whatever pixels it holds; a video player that decodes nothing leaves them as they are.
    /// </summary>
    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }

        internal Color32 Pixel(int x, int y)
        {
            return pixels[y * width + x];
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes the image into the texture and resizes it; false for data that is not an image.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Color32[] colors = new Color32[image.Width * image.Height];
            for (int row = 0; row < image.Height; row++)
            {
                for (int column = 0; column < image.Width; column++)
                {
                    int source = ((image.Height - 1 - row) * image.Width + column) * 4;
                    colors[row * image.Width + column] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            }
            texture.Resize(image.Width, image.Height);
            texture.SetPixels32(colors);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltInShaders = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_TintColor", "_MainTex", "_InvFade" } }
        };

        internal string[] Properties { get; private set; }

        /// <summary>
        /// Null for a name that is not one of the built-in shaders known here.
        /// </summary>
        public static Shader Find(string shaderName)
        {
            return BuiltInShaders.TryGetValue(shaderName, out string[] properties) ? new Shader { name = shaderName, Properties = properties } : null;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            doubleSidedGI = source.doubleSidedGI;
            values = new Dictionary<string, object>(source.values);
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Vector2 mainTextureScale { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public bool doubleSidedGI { get; set; }

        public bool HasProperty(string propertyName)
        {
            return Array.IndexOf(shader.Properties, propertyName) >= 0;
        }

        public void SetFloat(string propertyName, float value)
        {
            values[propertyName] = value;
        }

        public void SetColor(string propertyName, Color value)
        {
            values[propertyName] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
