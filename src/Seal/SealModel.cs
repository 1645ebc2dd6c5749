/*
 * Reads the seal's binary mesh resource and PNG texture from the assembly's manifest resources,
 * and builds a skinned Unity mesh, bone tables and per-frame bone poses for each clip. Instance
 * loads everything once on first access and hands back the same object, or null, every time after
 * that. Once loading is done, ComputeSink poses every frame of each clip on the CPU to find how
 * far the mesh reaches below the origin, and stores that value in the clip. Bone arrays, clip
 * poses and vertex bone indices all share one bone order, so index b means the same bone
 * everywhere.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BonkBook.Seal;

/// <summary>The seal head model, its texture and its animation clips, embedded in the DLL as resources.</summary>
internal sealed class SealModel
{
    public const string MeshResource = "BonkBook.secret.seal.bin";
    public const string TextureResource = "BonkBook.secret.seal-textures.png";

    /// <summary>
    /// Parallel arrays indexed by bone in file order; a parent index below zero marks a root bone.
    /// </summary>
    public string[] BoneNames = [];
    public int[] Parents = [];
    public Matrix4x4[] BindPoses = [];
    public Trs[] Rest = [];

    public Mesh Mesh = null!;
    public Texture2D Texture = null!;
    public Clip[] Clips = [];

    private static SealModel? _instance;
    private static bool _tried;

    public static SealModel? Instance
    {
        get
        {
            // _tried is set before Load runs, so a load that throws or finds no resources is not
            // retried, and every later call returns the same result, null included.
            if (_tried)
                return _instance;
            _tried = true;
            try
            {
                _instance = Load();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Seal model failed to load: {e}");
            }
            return _instance;
        }
    }

    /// <summary>True when the model's mesh resource is embedded in the assembly.</summary>
    public static bool Embedded =>
        typeof(SealModel).Assembly.GetManifestResourceInfo(MeshResource) != null;

    /// <summary>
    /// Returns -1 when no bone has that name.
    /// </summary>
    public int Bone(string name) => Array.IndexOf(BoneNames, name);

    public Clip? FindClip(string name)
    {
        // Linear search; if names repeat, the first matching clip wins.
        foreach (var c in Clips)
            if (c.Name == name)
                return c;
        return null;
    }

    private static SealModel? Load()
    {
        var asm = typeof(SealModel).Assembly;

        using var mStream = asm.GetManifestResourceStream(MeshResource);
        using var tStream = asm.GetManifestResourceStream(TextureResource);
        // Both resources must be present; if either is missing the caller gets null rather than an
        // exception, and the using declarations still dispose whichever stream was opened.
        if (mStream == null || tStream == null)
            return null;

        var m = new SealModel();

        int boneCount,
            vertexCount;
        int[] indices;
        Vector3[] verts;
        BoneWeight[] weights;

        using (var r = new BinaryReader(mStream))
        {
            // The data must start with the four ASCII bytes SEAL and a version of 1; anything else
            // throws, and Instance logs the error and keeps null.
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "SEAL")
                throw new InvalidDataException("bad magic");
            var version = r.ReadUInt32();
            if (version != 1)
                throw new InvalidDataException($"version {version}");

            boneCount = (int)r.ReadUInt32();
            m.BoneNames = new string[boneCount];
            m.Parents = new int[boneCount];
            m.BindPoses = new Matrix4x4[boneCount];
            m.Rest = new Trs[boneCount];

            for (var i = 0; i < boneCount; i++)
            {
                m.BoneNames[i] = ReadString(r);
                m.Parents[i] = r.ReadInt32();
                var bp = new Matrix4x4();
                // Sixteen floats fill the bind pose row by row, so the first four floats are row
                // 0.
                for (var k = 0; k < 4; k++)
                for (var j = 0; j < 4; j++)
                    bp[k, j] = r.ReadSingle();
                m.BindPoses[i] = bp;
                m.Rest[i] = ReadTrs(r);
            }

            vertexCount = (int)r.ReadUInt32();
            verts = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            weights = new BoneWeight[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                verts[i] = ReadVec3(r);
                normals[i] = ReadVec3(r);
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

                // Each vertex carries four byte-sized bone indices and then four float weights, so
                // at most four bones move a vertex and a bone index cannot exceed 255.
                var bi = new[] { r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte() };
                var wt = new[]
                {
                    r.ReadSingle(),
                    r.ReadSingle(),
                    r.ReadSingle(),
                    r.ReadSingle(),
                };
                weights[i] = new BoneWeight
                {
                    boneIndex0 = bi[0],
                    boneIndex1 = bi[1],
                    boneIndex2 = bi[2],
                    boneIndex3 = bi[3],
                    weight0 = wt[0],
                    weight1 = wt[1],
                    weight2 = wt[2],
                    weight3 = wt[3],
                };
            }

            // The count read here is of indices, not triangles: there are three per triangle, each
            // an unsigned 16-bit value, which is why the log divides by three.
            var triCount = (int)r.ReadUInt32();
            indices = new int[triCount];
            for (var i = 0; i < triCount; i++)
                indices[i] = r.ReadUInt16();

            m.Mesh = new Mesh { name = "BonkBook.Seal" };
            m.Mesh.vertices = verts;
            m.Mesh.normals = normals;
            m.Mesh.uv = uvs;
            m.Mesh.boneWeights = weights;
            m.Mesh.bindposes = m.BindPoses;
            // Triangles are assigned after the vertices because Unity checks each index against
            // the mesh's current vertex count.
            m.Mesh.triangles = indices;
            m.Mesh.RecalculateBounds();
            m.Mesh.RecalculateTangents();
            // Passing false keeps the CPU-side copy readable after upload.
            m.Mesh.UploadMeshData(false);

            var clipCount = (int)r.ReadUInt32();
            m.Clips = new Clip[clipCount];
            for (var c = 0; c < clipCount; c++)
            {
                var clip = new Clip { Name = ReadString(r), Fps = r.ReadSingle() };
                clip.Frames = (int)r.ReadUInt32();
                // Poses are frame-major: frame f, bone b sits at f * boneCount + b, the layout
                // that ComputeSink and SealPose.Sample both index with.
                clip.Poses = new Trs[clip.Frames * boneCount];
                for (var i = 0; i < clip.Poses.Length; i++)
                    clip.Poses[i] = ReadTrs(r);
                m.Clips[c] = clip;
            }
        }

        // The buffer is sized from the stream's Length; the loop handles reads that return fewer
        // bytes than asked and stops at end of stream.
        var png = new byte[tStream.Length];
        var read = 0;
        while (read < png.Length)
        {
            var n = tStream.Read(png, read, png.Length - read);
            if (n <= 0)
                break;
            read += n;
        }
        // LoadImage resizes the texture to match the PNG.
        m.Texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "BonkBook.SealTexture",
        };
        ImageConversion.LoadImage(m.Texture, png);
        // Point filtering keeps texels sharp, and clamping stops UVs at the edge from sampling the
        // opposite side.
        m.Texture.filterMode = FilterMode.Point;
        m.Texture.wrapMode = TextureWrapMode.Clamp;

        // The mesh and texture are kept across scene loads because the model stays cached in the
        // static instance.
        UnityEngine.Object.DontDestroyOnLoad(m.Texture);
        UnityEngine.Object.DontDestroyOnLoad(m.Mesh);

        Plugin.Log.LogInfo(
            $"Seal model: {boneCount} bones, {vertexCount} vertices, {indices.Length / 3} triangles, "
                + $"clips {string.Join(", ", Array.ConvertAll(m.Clips, c => $"{c.Name} ({c.Frames} f)"))}"
                + $", bounds {m.Mesh.bounds}"
        );

        // Precompute each clip's sink curve.
        foreach (var c in m.Clips)
            c.Sink = ComputeSink(m, c, verts, weights);

        return m;
    }

    /// <summary>Per frame of a clip, how far the lowest skinned vertex reaches below the origin
    /// (zero when none does).</summary>
    private static float[] ComputeSink(
        SealModel m,
        Clip clip,
        Vector3[] verts,
        BoneWeight[] weights
    )
    {
        // n comes from the bone names, so it must equal the per-frame bone count that Poses was
        // filled with.
        var n = m.BoneNames.Length;
        var worlds = new Matrix4x4[n];
        var skins = new Matrix4x4[n];
        var sink = new float[clip.Frames];
        for (var f = 0; f < clip.Frames; f++)
        {
            for (var b = 0; b < n; b++)
            {
                var p = clip.Poses[f * n + b];
                var local = Matrix4x4.TRS(p.T, p.R, p.S);
                // A parent's world matrix must already be computed for this frame, so each bone's
                // parent index must be lower than its own.
                worlds[b] = m.Parents[b] >= 0 ? worlds[m.Parents[b]] * local : local;
                // World matrix times bind pose maps a bind-space vertex to its posed position, as
                // in linear blend skinning.
                skins[b] = worlds[b] * m.BindPoses[b];
            }

            // Starting at zero means a frame whose vertices all stay above the origin gets a sink
            // of 0, never a negative value; for example, a lowest y of -0.3 gives a sink of 0.3.
            var lowest = 0f;
            for (var v = 0; v < verts.Length; v++)
            {
                var w = weights[v];
                // Only height matters here, so each of the four bone transforms moves the vertex
                // and their y values are summed by weight.
                var y =
                    w.weight0 * skins[w.boneIndex0].MultiplyPoint3x4(verts[v]).y
                    + w.weight1 * skins[w.boneIndex1].MultiplyPoint3x4(verts[v]).y
                    + w.weight2 * skins[w.boneIndex2].MultiplyPoint3x4(verts[v]).y
                    + w.weight3 * skins[w.boneIndex3].MultiplyPoint3x4(verts[v]).y;
                if (y < lowest)
                    lowest = y;
            }
            sink[f] = -lowest;
        }
        return sink;
    }

    private static string ReadString(BinaryReader r)
    {
        // A string is stored as a 16-bit byte length followed by that many UTF-8 bytes.
        var n = r.ReadUInt16();
        return Encoding.UTF8.GetString(r.ReadBytes(n));
    }

    private static Vector3 ReadVec3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// A pose is stored as translation, then rotation as x, y, z, w, then scale: ten floats in all.
    /// </summary>
    private static Trs ReadTrs(BinaryReader r) =>
        new()
        {
            T = ReadVec3(r),
            R = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            S = ReadVec3(r),
        };

    internal struct Trs
    {
        public Vector3 T,
            S;
        public Quaternion R;

        /// <summary>
        /// The lerp is unclamped, so t outside 0 to 1 would extrapolate; SealPose only ever passes
        /// values within that range.
        /// </summary>
        public static Trs Lerp(in Trs a, in Trs b, float t) =>
            new()
            {
                T = Vector3.LerpUnclamped(a.T, b.T, t),
                R = Quaternion.SlerpUnclamped(a.R, b.R, t),
                S = Vector3.LerpUnclamped(a.S, b.S, t),
            };
    }

    internal sealed class Clip
    {
        public string Name = "";
        public float Fps;
        public int Frames;
        /// <summary>
        /// Length is in seconds; for example, 24 frames at 12 fps last 2 seconds.
        /// </summary>
        public float Length => Frames / Fps;

        /// <summary>Per-frame bone poses, Frames x boneCount, frame-major.</summary>
        public Trs[] Poses = [];

        /// <summary>Per-frame depth of the lowest vertex below the origin, computed at load.</summary>
        public float[] Sink = [];
    }
}
