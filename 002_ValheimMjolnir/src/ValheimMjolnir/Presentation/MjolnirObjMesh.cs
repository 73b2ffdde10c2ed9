/*
 * Converts OBJ text into a Unity mesh for MjolnirModel. Build reads the text line by line,
 * collects raw positions, normals and UVs, and resolves each face corner through Vertex. Vertex
 * reuses the output vertex for any repeated index triple. Faces with more than three corners are
 * fanned into triangles, and normals are recomputed when the file has none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Parses an embedded Wavefront OBJ text into a Unity mesh. Positions and
    /// normals are mirrored on X into Unity's left-handed space, and faces are
    /// fan-triangulated with reversed winding to match. Each unique face corner
    /// becomes one Position+UV+Normal vertex.
    /// </summary>
    internal static class MjolnirObjMesh
    {
        /// <summary>
        /// Tabs and stray carriage returns also separate fields, as well as spaces.
        /// </summary>
        private static readonly char[] SpaceSeparators = { ' ', '\t', '\r' };
        private static readonly char[] SlashSeparator = { '/' };

        internal static Mesh Build(string text, string name)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            List<Vector3> rawPositions = new List<Vector3>();
            List<Vector3> rawNormals = new List<Vector3>();
            List<Vector2> rawUvs = new List<Vector2>();
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Keyed by the resolved indices, so corners referring to the same data share one vertex.
            Dictionary<string, int> remap = new Dictionary<string, int>(StringComparer.Ordinal);
            // Vertex indices of the face being read. The list is cleared and reused for each face
            // line.
            List<int> face = new List<int>(8);

            string[] lines = text.Split('\n');

            foreach (string raw in lines)
            {
                string line = raw.Trim();

                // A line left non-empty after Trim always yields at least one field, so fields[0]
                // is always present.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] fields = line.Split(SpaceSeparators, StringSplitOptions.RemoveEmptyEntries);
                string keyword = fields[0];

                // X is mirrored from the OBJ's right-handed space; the triangle
                // winding below is reversed to keep faces pointing outward.
                switch (keyword)
                {
                    case "v":
                        // Lines with too few components are ignored.
                        if (fields.Length >= 4)
                        {
                            rawPositions.Add(new Vector3(
                                -Number(fields[1]), Number(fields[2]), Number(fields[3])));
                        }

                        break;

                    case "vn":
                        if (fields.Length >= 4)
                        {
                            rawNormals.Add(new Vector3(
                                -Number(fields[1]), Number(fields[2]), Number(fields[3])));
                        }

                        break;

                    case "vt":
                        if (fields.Length >= 3)
                        {
                            // Only U and V are read; a third W value is ignored.
                            rawUvs.Add(new Vector2(Number(fields[1]), Number(fields[2])));
                        }

                        break;

                    case "f":
                        // A face needs at least three corners; shorter face lines are ignored.
                        if (fields.Length < 4)
                        {
                            break;
                        }

                        face.Clear();

                        for (int index = 1; index < fields.Length; index++)
                        {
                            face.Add(Vertex(
                                fields[index], rawPositions, rawNormals, rawUvs,
                                positions, normals, uvs, remap));
                        }

                        // Fans from corner 0, with the last two indices swapped. Example: corners
                        // 0, 1, 2, 3 give triangles (0, 2, 1) and (0, 3, 2). Keywords not matched
                        // by the switch, such as groups or materials, are ignored.
                        for (int index = 1; index + 1 < face.Count; index++)
                        {
                            triangles.Add(face[0]);
                            triangles.Add(face[index + 1]);
                            triangles.Add(face[index]);
                        }

                        break;
                }
            }

            // Returns null when the text has no usable face, even if it has vertices.
            if (triangles.Count == 0)
            {
                return null;
            }

            Mesh mesh = new Mesh
            {
                name = name
            };

            // Switches to 32-bit indices before the vertices and triangles are set. 16-bit indices
            // cannot address more than 65535 vertices.
            if (positions.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            mesh.SetVertices(positions);

            // Corners without a normal index were given Vector3.up by Vertex. File normals are
            // used whenever the file declares any.
            if (rawNormals.Count > 0 && normals.Count == positions.Count)
            {
                mesh.SetNormals(normals);
            }

            if (uvs.Count == positions.Count)
            {
                mesh.SetUVs(0, uvs);
            }

            mesh.SetTriangles(triangles, 0);

            // A file without normals gets smooth normals computed from the triangles.
            if (rawNormals.Count == 0 || normals.Count != positions.Count)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            return mesh;
        }

        /// <summary>
        /// Resolves one face-corner token of the form p, p/t, p//n or p/t/n. Missing or invalid
        /// parts fall back to a zero position, a zero UV or an up normal. The key uses resolved
        /// indices, so absolute and relative references to the same data share a vertex. Example:
        /// "3/1/2" gives key "2/0/1".
        /// </summary>
        private static int Vertex(
            string token,
            List<Vector3> positions,
            List<Vector3> normals,
            List<Vector2> uvs,
            List<Vector3> outPositions,
            List<Vector3> outNormals,
            List<Vector2> outUvs,
            Dictionary<string, int> remap
        )
        {
            string[] parts = token.Split(SlashSeparator);
            int positionSlot = Index(parts, 0, positions.Count);
            int uvSlot = Index(parts, 1, uvs.Count);
            int normalSlot = Index(parts, 2, normals.Count);
            string key = positionSlot + "/" + uvSlot + "/" + normalSlot;

            if (remap.TryGetValue(key, out int existing))
            {
                return existing;
            }

            outPositions.Add(positionSlot >= 0 ? positions[positionSlot] : Vector3.zero);
            outUvs.Add(uvSlot >= 0 ? uvs[uvSlot] : Vector2.zero);
            outNormals.Add(normalSlot >= 0 ? normals[normalSlot] : Vector3.up);

            int index = outPositions.Count - 1;
            remap[key] = index;

            return index;
        }

        /// <summary>
        /// OBJ indices start at 1, and negative values count back from the end of the list read so
        /// far. With count 10: 3 gives 2, −1 gives 9, and 0 or 11 give −1.
        /// </summary>
        private static int Index(string[] fields, int slot, int count)
        {
            if (slot >= fields.Length || fields[slot].Length == 0)
            {
                return -1;
            }

            if (!int.TryParse(
                fields[slot], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return -1;
            }

            int index = value > 0 ? value - 1 : count + value;

            return index < 0 || index >= count ? -1 : index;
        }

        /// <summary>
        /// Parses with the invariant culture, so a decimal point is read correctly under any
        /// locale. A token that fails to parse becomes 0.
        /// </summary>
        private static float Number(string token)
        {
            return float.TryParse(
                token, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }
    }
}
