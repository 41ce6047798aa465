/*
 * Builds a faint, translucent ship silhouette from a ship prefab's meshes and draws it on the sea,
 * cross-fading between one sharp copy and six blurred copies. The constructor creates a hidden
 * root and four materials from one shader: sharp and blurred variants for the hull and for the
 * sail. PrepareShip builds the copies on first use. Draw calls it every time, and once the copies
 * exist it returns at once. Draw sets the root on the water, pulls it in when it lies beyond the
 * far clip plane, and sets the colors and the blur offsets. DistanceToHull measures from a point
 * to the hull rectangle that PrepareShip recorded. Hide and Dispose end the display and free the
 * objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class MirageVisual : System.IDisposable
    {
        /// <summary>
        /// The copies array holds this many blurred copies plus the sharp one, which is always at
        /// index 0.
        /// </summary>
        private const int BlurCopies = 6;
        private readonly GameObject root;
        private readonly Material sharpMaterial;
        private readonly Material blurredMaterial;
        private readonly Material sailMaterial;
        private readonly Material blurredSailMaterial;
        private readonly Transform[] copies = new Transform[BlurCopies + 1];
        private Mesh sailMesh;
        private Vector3 hullCenter;
        /// <summary>
        /// These are the defaults used when the prefab has no ship float collider; x is the half
        /// width and y is the half length.
        /// </summary>
        private Vector2 hullHalfSize = new Vector2(1.8f, 6f);
        private WaterVolume water;

        public MirageVisual(Shader shader)
        {
            root = new GameObject("PerfectOceanExperience - Ocean Mirage")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            sharpMaterial = new Material(shader)
            {
                mainTexture = Texture2D.whiteTexture,
                renderQueue = 3080
            };
            blurredMaterial = new Material(sharpMaterial);
            sailMaterial = new Material(sharpMaterial) { renderQueue = 3081 };
            blurredSailMaterial = new Material(sailMaterial);
        }

        public bool PrepareShip()
        {
            // copies[0] is set only during a full build, so it serves as the done flag.
            if (copies[0])
                return true;
            ZNetScene scene = ZNetScene.instance;
            // Tries one ship prefab and then a second; while neither is available this returns
            // false, and Draw hides the silhouette and tries again on the next call.
            GameObject prefab = scene ? scene.GetPrefab("VikingShip") : null;
            if (!prefab && scene)
                prefab = scene.GetPrefab("Karve");
            if (!prefab)
                return false;

            // Renderers from lower LOD levels are excluded unless the same group also lists them
            // in LOD 0, so only the most detailed meshes are copied.
            var excluded = new HashSet<Renderer>();
            LODGroup[] groups = prefab.GetComponentsInChildren<LODGroup>(true);
            foreach (LODGroup group in groups)
            {
                LOD[] lods = group.GetLODs();
                for (int lodIndex = 1; lodIndex < lods.Length; ++lodIndex)
                {
                    foreach (Renderer renderer in lods[lodIndex].renderers)
                        excluded.Add(renderer);
                }
                if (lods.Length > 0)
                {
                    foreach (Renderer renderer in lods[0].renderers)
                        excluded.Remove(renderer);
                }
            }
            Ship ship = prefab.GetComponent<Ship>();
            if (ship && ship.m_floatCollider)
            {
                var collider = ship.m_floatCollider;
                // The hull centre is expressed in prefab space. The half sizes are the world
                // lengths of the collider's half extents along its local x and z axes, so any
                // scaling in the hierarchy is included.
                hullCenter = prefab.transform.InverseTransformPoint(collider.transform.TransformPoint(collider.center));
                hullHalfSize = new Vector2(
                    collider.transform.TransformVector(Vector3.right * (collider.size.x * 0.5f)).magnitude,
                    collider.transform.TransformVector(Vector3.forward * (collider.size.z * 0.5f)).magnitude);
            }
            var parts = new List<Renderer>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // A part is kept only if it has a mesh, is not a water-mask or shadow helper, is
                // not under the real sail, is enabled, and has no inactive ancestor. The real sail
                // is replaced by the generated open sail.
                if (renderer && !excluded.Contains(renderer) && GetMesh(renderer) && !IsUtility(renderer) &&
                    !(ship && ship.m_sailObject && renderer.transform.IsChildOf(ship.m_sailObject.transform)) &&
                    renderer.enabled && IsVisiblePart(renderer.transform, prefab.transform))
                    parts.Add(renderer);
            }
            if (parts.Count == 0)
                return false;
            // The sail hangs from the furled marker, raised 0.44, down to the unfurled marker. The
            // fallbacks 8.2 and 2.4 give a height of 5.8, which lies inside the 4.2 to 9 clamp.
            Vector3 sailTop = ship && ship.m_sailFurledPosition ? prefab.transform.InverseTransformPoint(ship.m_sailFurledPosition.position) + Vector3.up * 0.44f : new Vector3(0f, 8.2f, 0f);
            Vector3 sailBottom = ship && ship.m_sailUnfurledPosition ? prefab.transform.InverseTransformPoint(ship.m_sailUnfurledPosition.position) : new Vector3(0f, 2.4f, 0f);
            float sailHeight = Mathf.Clamp(sailTop.y - sailBottom.y, 4.2f, 9f);
            // With the default half width of 1.8 the width is 5.13, inside the 4.4 to 8.4 clamp.
            float sailWidth = Mathf.Clamp(hullHalfSize.x * 2.85f, 4.4f, 8.4f);
            sailMesh = CreateOpenSail(sailWidth, sailHeight);

            for (int copyIndex = 0; copyIndex <= BlurCopies; ++copyIndex)
            {
                Transform copy = new GameObject(copyIndex == 0 ? "Mirage silhouette" : "Mirage blur").transform;
                copy.SetParent(root.transform, false);
                copies[copyIndex] = copy;
                Material material = copyIndex == 0 ? sharpMaterial : blurredMaterial;
                foreach (Renderer source in parts)
                {
                    Mesh mesh = GetMesh(source);
                    var child = new GameObject(source.name);
                    child.transform.SetParent(copy, false);
                    // The position and rotation are taken relative to the prefab root, and
                    // lossyScale is used as the local scale, so the nested hierarchy is flattened
                    // into direct children of the copy.
                    child.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
                    child.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
                    child.transform.localScale = source.transform.lossyScale;
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = child.AddComponent<MeshRenderer>();
                    // Every submesh gets the same material, so each part renders as a single flat
                    // tint.
                    var materials = new Material[mesh.subMeshCount];
                    for (int index = 0; index < materials.Length; ++index)
                        materials[index] = material;
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                }
                var sailObject = new GameObject("Fully unfurled sail");
                sailObject.transform.SetParent(copy, false);
                sailObject.transform.localPosition = sailTop;
                // The sail is turned 47 degrees about the vertical axis.
                sailObject.transform.localRotation = Quaternion.Euler(0f, -47f, 0f);
                sailObject.AddComponent<MeshFilter>().sharedMesh = sailMesh;
                var sailRenderer = sailObject.AddComponent<MeshRenderer>();
                sailRenderer.sharedMaterial = copyIndex == 0 ? sailMaterial : blurredSailMaterial;
                sailRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sailRenderer.receiveShadows = false;
            }
            return true;
        }

        private static Mesh CreateOpenSail(float width, float height)
        {
            // The grid has 13 by 10 vertices, which gives 12 by 9 quads, or 648 triangle indices.
            const int columns = 13;
            const int rows = 10;
            var vertices = new Vector3[columns * rows];
            var uvs = new Vector2[vertices.Length];
            var colors = new Color32[vertices.Length];
            var triangles = new List<int>((columns - 1) * (rows - 1) * 6);
            for (int row = 0; row < rows; ++row)
            {
                for (int column = 0; column < columns; ++column)
                {
                    float u = column / (float)(columns - 1);
                    float v = row / (float)(rows - 1);
                    float across = u * 2f - 1f;
                    // The bulge is largest on the centre column and zero at the side edges.
                    // Vertically it peaks near v of 0.55, and at the bottom row it is still about
                    // 0.28 of its peak, because the sine argument stops at 0.91 pi.
                    float camber = (1f - across * across) * Mathf.Sin(v * Mathf.PI * 0.91f);
                    float taper = 0.92f + 0.08f * Mathf.Sin(v * Mathf.PI);
                    int index = row * columns + column;
                    // x spans plus or minus half the width, narrowed by a taper of 0.92 at the top
                    // and bottom rows. y runs from 0 down to minus the height, with the bottom
                    // corners raised by up to 0.34. z bulges by up to 0.22 times the width.
                    vertices[index] = new Vector3(
                        across * width * 0.5f * taper,
                        -v * height + 0.34f * v * across * across,
                        camber * width * 0.22f);
                    uvs[index] = new Vector2(u, v);
                    // Vertex colors vary the brightness between 0.70 and 1.00 across the sail.
                    float relief = 0.85f + 0.15f * Mathf.Sin(u * 7f + v * 2.1f);
                    colors[index] = new Color(relief, relief, relief, 1f);
                    if (column != columns - 1 && row != rows - 1)
                    {
                        // Each quad adds two triangles, and both use the same winding order.
                        triangles.Add(index);
                        triangles.Add(index + columns);
                        triangles.Add(index + 1);
                        triangles.Add(index + 1);
                        triangles.Add(index + columns);
                        triangles.Add(index + columns + 1);
                    }
                }
            }
            return new Mesh
            {
                name = "Mirage open sail",
                vertices = vertices,
                uv = uvs,
                colors32 = colors,
                triangles = triangles.ToArray()
            };
        }

        public float DistanceToHull(Vector3 player, Vector3 position, Vector3 velocity)
        {
            Vector3 direction = velocity.normalized;
            // This builds a horizontal frame from the heading; Cross(up, forward) points to the
            // heading's right.
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            Vector3 offset = player - position;
            // This is the distance outside the hull rectangle along each axis, and it is zero
            // inside. For example, with the centre at 0 and a half width of 1.8, a point 5 units
            // to the side gives 3.2 sideways; if it is within the length, the result is 3.2.
            float lateral = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(offset, side) - hullCenter.x) - hullHalfSize.x);
            float fore = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(offset, direction) - hullCenter.z) - hullHalfSize.y);
            return Mathf.Sqrt(lateral * lateral + fore * fore);
        }

        private static Mesh GetMesh(Renderer renderer)
        {
            // Other renderer types, and mesh renderers without a filter, yield null and are left
            // out.
            if (renderer is SkinnedMeshRenderer skinned)
                return skinned.sharedMesh;
            return renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter)
                ? filter.sharedMesh : null;
        }

        private static bool IsUtility(Renderer renderer)
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material && material.shader && material.shader.name.IndexOf("WaterMask", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            string name = renderer.name;
            return name.IndexOf("watermask", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("shadow", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsVisiblePart(Transform part, Transform prefab)
        {
            // Walks up to the prefab root, which is not checked itself; any inactive object along
            // the way hides the part.
            for (Transform current = part; current && current != prefab; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                    return false;
            }
            return true;
        }

        public void Draw(Vector3 position, Vector3 velocity, float seaLevel, float age, float strength, float blur)
        {
            if (strength <= 0f || !PrepareShip())
            {
                Hide();
                return;
            }
            Camera camera = Camera.main;
            if (!camera)
            {
                Hide();
                return;
            }

            position.y = seaLevel;
            float waterLevel = Floating.GetWaterLevel(position, ref water);
            // The sampled water level is used unless it is more than 8 below sea level, which is
            // treated as no water being found. The hull is then sunk by 0.24.
            if (waterLevel > seaLevel - 8f)
                position.y = waterLevel;
            position.y -= 0.24f;
            Vector3 right = camera.transform.right;
            Vector3 up = camera.transform.up;
            // The heading follows the velocity, with a slow sway of up to 1.3 degrees in pitch and
            // 1.8 degrees in roll driven by age.
            Quaternion attitude = Quaternion.LookRotation(velocity, Vector3.up) *
                Quaternion.Euler(1.3f * Mathf.Sin(age * 1.1f), 0f, 1.8f * Mathf.Cos(age * 0.8f));
            Transform eye = camera.transform;
            float depth = Vector3.Dot(position - eye.position, eye.forward);
            float scale = GetRenderScale(depth, camera.farClipPlane);
            // Both the distance and the size are multiplied by the same factor, so the ship keeps
            // its size on screen while staying inside the far clip plane.
            Vector3 renderPosition = eye.position + (position - eye.position) * scale;
            root.transform.SetPositionAndRotation(renderPosition, attitude);
            root.transform.localScale = Vector3.one * scale;
            root.SetActive(true);

            bool night = EnvMan.IsNight();
            Color sharp = night ? new Color(0.30f, 0.42f, 0.49f) : new Color(0.18f, 0.26f, 0.29f);
            // The base tint is pulled toward the fog color so that it sits in the haze.
            sharp = Color.Lerp(sharp, RenderSettings.fogColor, night ? 0.19f : 0.24f);
            // At blurMix 0 only the sharp copy shows. At blurMix 1 only the blurred copies show, each
            // at most 0.16 alpha.
            float blurMix = Mathf.SmoothStep(0f, 1f, blur);
            // For example, strength 1 in daytime with no blur gives 0.53, and at night 0.42.
            sharp.a = strength * (night ? 0.42f : 0.53f) * (1f - blurMix);
            sharpMaterial.color = sharp;
            Color sailColor = Color.Lerp(sharp, night ? new Color(0.56f, 0.69f, 0.74f) : new Color(0.69f, 0.76f, 0.74f), 0.61f);
            // The sail is 1.12 times as opaque as the hull, and lighter in color.
            sailColor.a = sharp.a * 1.12f;
            sailMaterial.color = sailColor;
            copies[0].gameObject.SetActive(sharp.a > 0.008f);

            Color soft = sharp;
            soft.a = strength * blurMix * 0.16f;
            blurredMaterial.color = soft;
            sailColor.a = soft.a;
            blurredSailMaterial.color = sailColor;
            for (int i = 1; i < copies.Length; ++i)
            {
                Transform copy = copies[i];
                bool visible = soft.a > 0.008f;
                copy.gameObject.SetActive(visible);
                if (!visible)
                    continue;
                // Copies are spaced by the golden angle (2.39996 rad) and turn slowly. The radius
                // grows with blurMix and copy index, and the vertical spread is about half the
                // horizontal.
                float angle = (i - 1) * 2.39996f + age * 0.38f;
                float radius = (0.24f + 1.33f * blurMix) * (0.52f + 0.075f * i);
                float heave = Mathf.Sin(age * 4f + i) * 0.14f * blurMix;
                Vector3 offset = right * (Mathf.Cos(angle) * radius + heave) + up * (Mathf.Sin(angle) * radius * 0.52f);
                // The offset is scaled like the root, so the blur spread stays in proportion when
                // the ship is pulled in.
                copy.position = renderPosition + offset * scale;
            }
        }

        internal static float GetRenderScale(float eyeDepth, float farClip)
        {
            float maximumDepth = farClip * 0.94f;
            // For example, with a far clip of 1000 the limit is 940, and a depth of 1880 gives
            // 0.5; anything nearer gives 1.
            return eyeDepth > maximumDepth ? maximumDepth / eyeDepth : 1f;
        }

        public void Hide()
        {
            root.SetActive(false);
            // The cached water volume is dropped, so the next sample in Draw starts fresh.
            water = null;
        }

        public void Dispose()
        {
            Hide();
            Object.Destroy(root);
            Object.Destroy(sharpMaterial);
            Object.Destroy(blurredMaterial);
            Object.Destroy(sailMaterial);
            Object.Destroy(blurredSailMaterial);
            // The sail mesh exists only after PrepareShip has built the copies.
            if (sailMesh)
                Object.Destroy(sailMesh);
        }
    }
}
