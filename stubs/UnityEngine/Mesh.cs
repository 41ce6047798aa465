// Stand-in for UnityEngine.Mesh and MeshFilter: holds its vertices, uvs, normals, colours, sub-mesh triangles and bounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalData = new Vector3[0];
        private Color32[] colorData = new Color32[0];
        private Vector2[][] uvData = NewUVChannels();
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private List<Bounds> subMeshBounds = new List<Bounds> { default };
        internal Vector3[] tangentDirections = new Vector3[0];
        internal float[] tangentSigns = new float[0];
        internal bool dynamic;

        public Bounds bounds { get; set; }
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return positions.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])positions.Clone(); }
            set { SetPositions(value ?? new Vector3[0], 0, value?.Length ?? 0, MeshUpdateFlags.Default); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvData[0].Clone(); }
            set { SetChannel(ref uvData[0], (Vector2[])value?.Clone(), "uv"); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalData.Clone(); }
            set { SetChannel(ref normalData, (Vector3[])value?.Clone(), "normals"); }
        }

        public Color32[] colors32
        {
            get { return (Color32[])colorData.Clone(); }
            set { SetChannel(ref colorData, (Color32[])value?.Clone(), "colors32"); }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] part in subMeshes) all.AddRange(part);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices((int[])(value ?? new int[0]).Clone(), 0, true);
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can not be negative."); return; }
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); subMeshBounds.Add(default); }
                if (subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                    subMeshBounds.RemoveRange(value, subMeshBounds.Count - value);
                }
            }
        }

        public void MarkDynamic() { dynamic = true; }

        public void Clear()
        {
            positions = new Vector3[0];
            normalData = new Vector3[0];
            colorData = new Color32[0];
            uvData = NewUVChannels();
            tangentDirections = new Vector3[0];
            tangentSigns = new float[0];
            for (int index = 0; index < subMeshes.Count; index++)
            {
                subMeshes[index] = new int[0];
                subMeshBounds[index] = default;
            }
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            SetPositions(inVertices.ToArray(), 0, inVertices.Count, MeshUpdateFlags.Default);
        }

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags)
        {
            SetPositions(inVertices, start, length, flags);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= uvData.Length) { Debug.LogError("The uv channel index must be between 0 and 7."); return; }
            SetChannel(ref uvData[channel], uvs.ToArray(), "uv");
        }

        public void SetColors(List<Color32> inColors) { SetChannel(ref colorData, inColors.ToArray(), "colors32"); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetIndices(triangles.ToArray(), submesh, calculateBounds);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            int start = 0;
            for (int before = 0; before < index; before++) start += subMeshes[before].Length;
            return new SubMeshDescriptor(start, subMeshes[index].Length) { bounds = subMeshBounds[index] };
        }

        public void RecalculateBounds()
        {
            bool any = false;
            Bounds total = default;
            for (int index = 0; index < subMeshes.Count; index++)
            {
                int[] part = subMeshes[index];
                Bounds local = part.Length > 0 ? new Bounds(positions[part[0]], Vector3.zero) : default;
                foreach (int vertex in part) local.Encapsulate(positions[vertex]);
                subMeshBounds[index] = local;
                if (part.Length == 0) continue;
                if (any) total.Encapsulate(local); else total = local;
                any = true;
            }
            if (!any && positions.Length > 0)
            {
                total = new Bounds(positions[0], Vector3.zero);
                foreach (Vector3 point in positions) total.Encapsulate(point);
            }
            bounds = total;
        }

        // Each triangle adds its unnormalised face normal (length twice its area) to its three vertices.
        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[positions.Length];
            foreach (int[] part in subMeshes)
                for (int index = 0; index + 2 < part.Length; index += 3)
                {
                    int a = part[index], b = part[index + 1], c = part[index + 2];
                    Vector3 face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    result[a] += face;
                    result[b] += face;
                    result[c] += face;
                }
            for (int index = 0; index < result.Length; index++) result[index] = result[index].normalized;
            normalData = result;
        }

        // Tangents follow the direction of increasing u in uv channel 0, made perpendicular to the normal.
        public void RecalculateTangents()
        {
            int count = positions.Length;
            Vector3[] uDirections = new Vector3[count], vDirections = new Vector3[count];
            Vector2[] uvs = uvData[0];
            if (uvs.Length == count)
                foreach (int[] part in subMeshes)
                    for (int index = 0; index + 2 < part.Length; index += 3)
                    {
                        int a = part[index], b = part[index + 1], c = part[index + 2];
                        Vector3 edge1 = positions[b] - positions[a], edge2 = positions[c] - positions[a];
                        float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, t2 = uvs[c].y - uvs[a].y;
                        float determinant = s1 * t2 - s2 * t1;
                        if (determinant == 0f) continue;
                        Vector3 uDirection = (edge1 * t2 - edge2 * t1) / determinant, vDirection = (edge2 * s1 - edge1 * s2) / determinant;
                        foreach (int vertex in new[] { a, b, c }) { uDirections[vertex] += uDirection; vDirections[vertex] += vDirection; }
                    }
            tangentDirections = new Vector3[count];
            tangentSigns = new float[count];
            for (int index = 0; index < count; index++)
            {
                Vector3 normal = normalData.Length == count ? normalData[index] : Vector3.zero;
                Vector3 tangent = (uDirections[index] - normal * Vector3.Dot(normal, uDirections[index])).normalized;
                tangentDirections[index] = tangent;
                tangentSigns[index] = Vector3.Dot(Vector3.Cross(normal, tangent), vDirections[index]) < 0f ? -1f : 1f;
            }
        }

        private void SetPositions(Vector3[] source, int start, int length, MeshUpdateFlags flags)
        {
            if (start < 0 || length < 0 || start + length > source.Length)
                throw new ArgumentOutOfRangeException(nameof(length), "Out of range of the supplied vertex array.");
            if ((flags & MeshUpdateFlags.DontValidateIndices) == 0)
                foreach (int[] part in subMeshes)
                    foreach (int vertex in part)
                        if (vertex >= length)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
            Vector3[] copy = new Vector3[length];
            Array.Copy(source, start, copy, 0, length);
            if (length != positions.Length)
            {
                Resize(ref normalData, length);
                Resize(ref colorData, length);
                for (int channel = 0; channel < uvData.Length; channel++) Resize(ref uvData[channel], length);
                Resize(ref tangentDirections, length);
                Resize(ref tangentSigns, length);
            }
            positions = copy;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        private void SetIndices(int[] indices, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int vertex in indices)
                if (vertex < 0 || vertex >= positions.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + positions.Length);
                    return;
                }
            subMeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        // An empty array drops the channel; otherwise it must have one entry per vertex.
        private void SetChannel<T>(ref T[] channel, T[] copy, string channelName)
        {
            if (copy == null || copy.Length == 0) { channel = new T[0]; return; }
            if (copy.Length != positions.Length)
            {
                Debug.LogError("Mesh." + channelName + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            channel = copy;
        }

        private static void Resize<T>(ref T[] channel, int length)
        {
            if (channel.Length > 0) Array.Resize(ref channel, length);
        }

        private static Vector2[][] NewUVChannels()
        {
            Vector2[][] channels = new Vector2[8][];
            for (int channel = 0; channel < channels.Length; channel++) channels[channel] = new Vector2[0];
            return channels;
        }

        internal override Object Copy()
        {
            Mesh copy = (Mesh)base.Copy();
            copy.positions = (Vector3[])positions.Clone();
            copy.normalData = (Vector3[])normalData.Clone();
            copy.colorData = (Color32[])colorData.Clone();
            copy.uvData = NewUVChannels();
            for (int channel = 0; channel < uvData.Length; channel++) copy.uvData[channel] = (Vector2[])uvData[channel].Clone();
            copy.subMeshes = subMeshes.ConvertAll(part => (int[])part.Clone());
            copy.subMeshBounds = new List<Bounds>(subMeshBounds);
            copy.tangentDirections = (Vector3[])tangentDirections.Clone();
            copy.tangentSigns = (float[])tangentSigns.Clone();
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }
}
