// Stand-in for Unity's value types and assets (UnityEngine): vectors, colours, rects, maths,
// textures, sprites, meshes and materials, holding only the data the plug-in reads back.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public override bool Equals(object o) => o is Vector4 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            var q = System.Numerics.Quaternion.Slerp(new(a.x, a.y, a.z, a.w), new(b.x, b.y, b.z, b.w), t);
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    public struct Matrix4x4
    {
        private System.Numerics.Matrix4x4 _m;
        public float this[int row, int column]
        {
            get => _m[column, row];
            set => _m[column, row] = value;
        }
        public static Matrix4x4 identity => new() { _m = System.Numerics.Matrix4x4.Identity };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { _m = b._m * a._m };
        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            var v = System.Numerics.Vector3.Transform(new(p.x, p.y, p.z), _m);
            return new Vector3(v.X, v.Y, v.Z);
        }
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) => new()
        {
            _m = System.Numerics.Matrix4x4.CreateScale(s.x, s.y, s.z)
                 * System.Numerics.Matrix4x4.CreateFromQuaternion(new(r.x, r.y, r.z, r.w))
                 * System.Numerics.Matrix4x4.CreateTranslation(t.x, t.y, t.z)
        };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max > 0 ? d / max : 0;
            h = d == 0 ? 0 : max == c.r ? ((c.g - c.b) / d + 6) % 6 / 6 : max == c.g ? ((c.b - c.r) / d + 2) / 6 : ((c.r - c.g) / d + 4) / 6;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new(width, height);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Vector3 max => center + size * 0.5f;
        public override string ToString() => $"Center: {center}, Extents: {size * 0.5f}";
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Pow(float v, float p) => MathF.Pow(v, p);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
        public static float Floor(float v) => MathF.Floor(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        /// <summary>
        /// A fixed absolute tolerance; Unity's tolerance scales with the larger magnitude of the
        /// two values, so large floats compare differently.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] Pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        /// <summary>
        /// An array of the wrong size is copied only up to the shorter length; Unity reports an
        /// error for an array smaller than the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        /// <summary>
        /// No wrap mode is applied: Unity clamps or repeats out-of-range coordinates, while here
        /// they read the wrong pixel or throw.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[y * width + x];
        public void SetPixel(int x, int y, Color c) => Pixels[y * width + x] = c;
        /// <summary>
        /// An empty body; in Unity this uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size (and, for 8-bit RGBA, its pixels) into the texture; false when it is not a PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG is recognised; Unity's LoadImage also decodes JPEG, which here returns
            // false.
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            int w = ReadInt(data, 16), h = ReadInt(data, 20);
            texture.Resize(w, h);
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = ReadInt(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "IDAT") idat.Write(data, at + 8, length);
                at += 12 + length;
            }
            if (data[24] != 8 || data[25] != 6) return true; // only 8-bit RGBA pixels are read
            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            var raw = new byte[(w * 4 + 1) * h];
            z.ReadExactly(raw);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * (w * 4 + 1) + 1 + x * 4; // filter type 0 rows only
                    texture.SetPixel(x, h - 1 - y, new Color(raw[i] / 255f, raw[i + 1] / 255f, raw[i + 2] / 255f, raw[i + 3] / 255f));
                }
            return true;
        }

        private static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        /// <summary>
        /// Always a new shader carrying the given name; Unity returns null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
        /// <summary>
        /// The shader argument is not kept, unlike Unity's material.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }
        /// <summary>
        /// Both are empty bodies, so bounds stays at its default zero; Unity computes it from the
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }
}
