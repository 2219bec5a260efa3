/*
 * Reads a versioned binary model embedded in the assembly and fills static collections of meshes
 * plus joint, part, rag, chain and eye definitions, which other code reads by name. Load parses
 * once and caches the outcome. A failed read stays failed, and a successful one is parsed again
 * only after Unity has destroyed a cached mesh. Parse reads the blocks in a fixed order between a
 * four-byte header and a four-byte end marker. Any mismatch or short read throws, and Load catches
 * it, logs it and clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ParanoiaMod
{
    // The blood avenger's 3D model, stored as one small binary file embedded
    // in the dll (ParanoiaMod.avenger_ram.bin): meshes with vertex colors,
    // joints, render parts, rags, hanging chains and hanging eyes.
    internal static class AvengerModel
    {
        /// <summary>
        /// Manifest resource looked up by Load; a null stream from GetManifestResourceStream means
        /// nothing is embedded under this name.
        /// </summary>
        internal const string ResourceName = "ParanoiaMod.avenger_ram.bin";

        /// <summary>
        /// Keyed by the mesh name stored in the file; the Mesh fields of PartDef and RagDef hold
        /// these keys for lookup through Get.
        /// </summary>
        public static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Filled in the order the file stores them; each joint names its parent by string rather
        /// than holding a reference.
        /// </summary>
        public static readonly List<PivotDef> Pivots = new List<PivotDef>();
        public static readonly List<PartDef> Parts = new List<PartDef>();
        public static readonly List<RagDef> Rags = new List<RagDef>();
        public static readonly List<RopeDef> Ropes = new List<RopeDef>();
        public static readonly List<EyeDef> Eyes = new List<EyeDef>();
        /// <summary>
        /// Holds this default until a file is parsed; Parse overwrites it and Clear leaves it
        /// unchanged.
        /// </summary>
        public static float LinkPitch = 0.04f;

        /// <summary>
        /// Sum of index count divided by three over every parsed mesh; Clear resets it to zero.
        /// </summary>
        public static int Triangles;

        /// <summary>
        /// Records that a parse was attempted; with _ok it makes Load parse at most once per
        /// outcome.
        /// </summary>
        private static bool _tried;
        private static bool _ok;

        public static bool Load()
        {
            // A cached success is reused while every mesh is alive; MeshesAlive resets _tried on a
            // destroyed mesh, so the next check also fails and the code falls through to a fresh
            // parse.
            if (_tried && _ok && MeshesAlive()) return true;
            // A failed attempt is not retried, so a missing or corrupt resource produces one
            // warning.
            if (_tried && !_ok) return false;
            _tried = true;
            _ok = false;
            // Destroys meshes left from an earlier parse before the collections are refilled.
            Clear();
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("Blood avenger model: "
                            + ResourceName + " is not inside the dll, the "
                            + "classic black figure is used.");
                        return false;
                    }
                    using (var r = new BinaryReader(stream))
                        Parse(r);
                }
                // Rags, chains and eyes may be absent, but a model with no meshes, joints or
                // render parts counts as a failure.
                _ok = Meshes.Count > 0 && Pivots.Count > 0 && Parts.Count > 0;
                if (_ok)
                    Plugin.Log.LogInfo("Blood avenger model loaded: "
                        + Meshes.Count + " meshes, " + Triangles + " triangles, "
                        + Pivots.Count + " joints, " + Rags.Count + " rags, "
                        + Ropes.Count + " hanging chains.");
                else
                    Plugin.Log.LogWarning("Blood avenger model: the file is "
                        + "empty, the classic black figure is used.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood avenger model could not be read ("
                    + e.Message + "), the classic black figure is used.");
                // Drops whatever was parsed before the exception, so no half-filled model is left
                // behind.
                Clear();
                _ok = false;
            }
            return _ok;
        }

        private static bool MeshesAlive()
        {
            // Unity's overloaded equality makes a destroyed Mesh compare equal to null; that is
            // how a lost mesh is detected here.
            foreach (var kv in Meshes)
                if (kv.Value == null) { _tried = false; return false; }
            return true;
        }

        private static void Clear()
        {
            foreach (var kv in Meshes)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            Meshes.Clear();
            Pivots.Clear();
            Parts.Clear();
            Rags.Clear();
            Ropes.Clear();
            Eyes.Clear();
            Triangles = 0;
        }

        private static string ReadString(BinaryReader r)
        {
            int n = r.ReadInt32();
            // Caps names at 256 bytes so a corrupt length cannot force a huge read; a length of 0
            // yields an empty name.
            if (n < 0 || n > 256)
                throw new InvalidDataException("bad string length " + n);
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        private static Vector3 ReadVector(BinaryReader r)
        {
            float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
            return new Vector3(x, y, z);
        }

        private static void Parse(BinaryReader r)
        {
            var magic = r.ReadBytes(4);
            // The resource must start with the ASCII bytes PAVM followed by version 1.
            if (magic.Length != 4 || magic[0] != 'P' || magic[1] != 'A'
                || magic[2] != 'V' || magic[3] != 'M')
                throw new InvalidDataException("not an avenger model");
            int version = r.ReadInt32();
            if (version != 1)
                throw new InvalidDataException("unknown model version " + version);

            // The colors in the file are sRGB; linear projects convert them
            // once here so the mesh renders with the original colors.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;

            // The meshes: packed positions and the original colors.
            int nmesh = r.ReadInt32();
            for (int i = 0; i < nmesh; i++)
            {
                string name = ReadString(r);
                int nv = r.ReadInt32();
                // A limit of 65000 vertices keeps every index inside the UInt16 range read below
                // and inside Unity's default 16-bit index format.
                if (nv <= 0 || nv > 65000)
                    throw new InvalidDataException("bad vertex count " + nv
                        + " in " + name);
                // Positions are stored as UInt16 fractions of a bounding box given by its corner
                // min and its extent size.
                Vector3 min = ReadVector(r), size = ReadVector(r);
                var verts = new Vector3[nv];
                for (int v = 0; v < nv; v++)
                {
                    // Each coordinate maps 0..65535 onto min..min+size. For example, with min.x =
                    // -0.5 and size.x = 1, a stored 32768 gives about 0.0000076 and 65535 gives
                    // 0.5.
                    float nx = r.ReadUInt16() / 65535f;
                    float ny = r.ReadUInt16() / 65535f;
                    float nz = r.ReadUInt16() / 65535f;
                    verts[v] = new Vector3(
                        min.x + nx * size.x, min.y + ny * size.y,
                        min.z + nz * size.z);
                }
                // Four bytes per vertex in R, G, B, A order; fewer bytes returned means the file
                // ended early.
                byte[] raw = r.ReadBytes(nv * 4);
                if (raw.Length != nv * 4)
                    throw new EndOfStreamException("colors of " + name);
                var cols = new Color[nv];
                for (int v = 0; v < nv; v++)
                {
                    Color c = new Color32(raw[v * 4], raw[v * 4 + 1],
                        raw[v * 4 + 2], raw[v * 4 + 3]);
                    cols[v] = linear ? c.linear : c;
                }
                int ni = r.ReadInt32();
                // Zero indices, or a count not divisible by three, cannot form whole triangles.
                if (ni <= 0 || ni % 3 != 0)
                    throw new InvalidDataException("bad index count in " + name);
                var tris = new int[ni];
                for (int t = 0; t < ni; t++)
                {
                    int idx = r.ReadUInt16();
                    // Each index is checked against this mesh's own vertex count, so a bad file
                    // throws here instead of reaching Unity.
                    if (idx >= nv) throw new InvalidDataException(
                        "index out of range in " + name);
                    tris[t] = idx;
                }
                var m = new Mesh();
                m.name = "ParanoiaAvenger_" + name;
                // Vertices and colors are assigned before triangles because Unity checks triangle
                // indices against the current vertex array.
                m.vertices = verts;
                m.colors = cols;
                m.triangles = tris;
                // The file stores no normals, so they are computed from the triangles.
                m.RecalculateNormals();
                m.RecalculateBounds();
                // HideAndDontSave keeps the mesh out of the hierarchy and saved scenes and alive
                // across scene loads, so Clear has to destroy it explicitly.
                m.hideFlags = HideFlags.HideAndDontSave;
                Meshes[name] = m;
                Triangles += ni / 3;
            }

            // The joints, in parent order.
            int npiv = r.ReadInt32();
            // Each joint record is two strings, name then parent, followed by a position.
            for (int i = 0; i < npiv; i++)
                Pivots.Add(new PivotDef {
                    Name = ReadString(r), Parent = ReadString(r),
                    Position = ReadVector(r) });

            // The render parts.
            int npart = r.ReadInt32();
            // Each part record is a mesh name, a joint name, a position and an Euler vector, read
            // left to right.
            for (int i = 0; i < npart; i++)
                Parts.Add(new PartDef {
                    Mesh = ReadString(r), Pivot = ReadString(r),
                    Position = ReadVector(r), Euler = ReadVector(r) });

            // The rags: a mesh on its own joint.
            int nrag = r.ReadInt32();
            for (int i = 0; i < nrag; i++)
            {
                var rag = new RagDef {
                    Mesh = ReadString(r), Pivot = ReadString(r),
                    Position = ReadVector(r) };
                // After the names and position, each rag record carries three floats in this
                // order.
                rag.Yaw = r.ReadSingle();
                rag.BaseX = r.ReadSingle();
                rag.Drag = r.ReadSingle();
                Rags.Add(rag);
            }

            // The hanging chains.
            int nrope = r.ReadInt32();
            for (int i = 0; i < nrope; i++)
                Ropes.Add(new RopeDef { Pivot = ReadString(r),
                    Position = ReadVector(r), Links = r.ReadInt32() });

            // The hanging eyes, each on its own joint.
            int neye = r.ReadInt32();
            for (int i = 0; i < neye; i++)
            {
                var eye = new EyeDef { Pivot = ReadString(r),
                    Position = ReadVector(r) };
                // Each eye record ends with one float after its joint name and position.
                eye.Size = r.ReadSingle();
                Eyes.Add(eye);
            }

            // The pitch step of the hanging chains
            LinkPitch = r.ReadSingle();

            // The END! marker confirms every block was consumed in order; a count that disagrees
            // with the data misaligns the reader and fails here or earlier.
            var end = r.ReadBytes(4);
            if (end.Length != 4 || end[0] != 'E' || end[1] != 'N'
                || end[2] != 'D' || end[3] != '!')
                throw new InvalidDataException("the model file is cut short");
        }

        // Any of the meshes by name (null if missing)
        public static Mesh Get(string name)
        {
            Mesh m;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (name == null || !Meshes.TryGetValue(name, out m)) return null;
            return m;
        }

        /// <summary>
        /// Joints and meshes are referred to by name in these records, not by reference.
        /// </summary>
        internal class PivotDef
        {
            public string Name;
            public string Parent;
            public Vector3 Position;
        }

        internal class PartDef
        {
            public string Mesh;
            public string Pivot;
            public Vector3 Position;
            public Vector3 Euler;
        }

        internal class RagDef
        {
            public string Mesh;
            public string Pivot;
            public Vector3 Position;
            public float Yaw;
            public float BaseX;
            public float Drag;
        }

        internal class RopeDef
        {
            public string Pivot;
            public Vector3 Position;
            public int Links;
        }

        internal class EyeDef
        {
            public string Pivot;
            public Vector3 Position;
            public float Size;
        }
    }
}
