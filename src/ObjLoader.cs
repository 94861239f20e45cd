using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ChaosCarnival
{
    /// <summary>
    /// Loads OBJ exports at runtime (no AssetBundles). Builds a single mesh split into
    /// submeshes per MTL <c>usemtl</c> group, so multi-part models with distinct colors
    /// render correctly. The root <see cref="GameObject"/> uses vertices as-is and applies
    /// the requested uniform scale on its transform.
    /// </summary>
    public static class ObjLoader
    {
        /// <summary>
        /// The lookup order is: the folder next to the DLL, then two fixed plugin folder names,
        /// then any plugin "assets" folder that contains "models". The result may name a directory
        /// that does not exist, so callers must check it.
        /// </summary>
        public static string AssetDir
        {
            get
            {
                // Resolve the executing assembly's directory first.
                string dir = "";
                try
                {
                    var asmLoc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!string.IsNullOrEmpty(asmLoc))
                    {
                        dir = Path.Combine(asmLoc, "assets");
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    dir = Path.Combine(BepInEx.Paths.PluginPath, "CalveBex-ChaosCarnival", "assets");
                }

                if (!Directory.Exists(dir))
                {
                    dir = Path.Combine(BepInEx.Paths.PluginPath, "ChaosCarnival", "assets");
                }

                if (!Directory.Exists(dir))
                {
                    // Search all plugin subdirectories for an "assets" folder that holds "models".
                    try
                    {
                        var foundDirs = Directory.GetDirectories(BepInEx.Paths.PluginPath, "assets", SearchOption.AllDirectories);
                        foreach (var fd in foundDirs)
                        {
                            if (Directory.Exists(Path.Combine(fd, "models")))
                            {
                                dir = fd;
                                break;
                            }
                        }
                    }
                    catch { }
                }

                return dir;
            }
        }

        /// <param name="scale">Uniform transform scale; default 1 loads the OBJ exactly as exported.</param>
        public static GameObject Load(string objPath, float scale = 1f, Shader customShader = null)
        {
            try
            {
                if (!File.Exists(objPath))
                {
                    Plugin.Log.LogWarning($"[ObjLoader] Not found: {objPath}");
                    return null;
                }

                // Global indexed pools from the file (1-based in OBJ).
                var positions = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                // Per-material triangle buffers.
                var groups = new Dictionary<string, List<int>>();
                // Current material key while parsing (usemtl).
                string currentMtl = "default";
                string mtlFile = null;

                // A corner in a triangle references a unique (v/vt/vn) combination, but many
                // combos share the same position — key by the corner token so each (pos,uv,
                // normal) triple gets exactly ONE Unity vertex.
                var vertexMap = new Dictionary<string, int>(); // cornerToken -> final vertex index
                var finalVerts = new List<Vector3>();
                var finalNorms = new List<Vector3>();
                var finalUVs = new List<Vector2>();
                bool anyNormals = false;

                var inv = CultureInfo.InvariantCulture;
                // Each distinct v/vt/vn token becomes one output vertex. For example, "3/1/2"
                // reused across faces maps to a single index, while "3/2/2" gets its own. Indices
                // are 1-based, so 3 means positions[2]. Negative relative indices are not handled.
                int Corner(string token)
                {
                    if (vertexMap.TryGetValue(token, out int existing)) return existing;
                    var p = token.Split('/');
                    int vi = int.Parse(p[0], inv) - 1;
                    int ti = p.Length > 1 && p[1].Length > 0 ? int.Parse(p[1], inv) - 1 : -1;
                    int ni = p.Length > 2 && p[2].Length > 0 ? int.Parse(p[2], inv) - 1 : -1;
                    finalVerts.Add(positions[vi]);
                    if (ni >= 0 && ni < normals.Count) { finalNorms.Add(normals[ni]); anyNormals = true; }
                    else finalNorms.Add(Vector3.up);
                    finalUVs.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.zero);
                    int idx = finalVerts.Count - 1;
                    vertexMap[token] = idx;
                    return idx;
                }

                foreach (var raw in File.ReadLines(objPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var tag = parts[0];

                    // MTLLIB is just a one-line pointer; the bodies live in <filename>.mtl
                    if (tag == "mtllib") { mtlFile = line.Substring(7).Trim(); continue; }
                    // USEMTL NAME — switch subsequent faces to that material's triangle group
                    if (tag == "usemtl") { currentMtl = parts[1]; continue; }
                    switch (tag)
                    {
                        case "v":
                            // Mirror X to convert the OBJ's right-handed space to Unity's left-handed one.
                            positions.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                            break;
                        case "vn":
                            normals.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                            break;
                        case "vt":
                            uvs.Add(new Vector2(float.Parse(parts[1], inv), parts.Length > 2 ? float.Parse(parts[2], inv) : 0f));
                            break;
                        case "f":
                            {
                                List<int> tri;
                                // Faces written before any usemtl line fall under "default".
                                if (!groups.TryGetValue(currentMtl, out tri)) tri = groups[currentMtl] = new List<int>();
                                // Fan-triangulate n-gons (quads etc.), mapping corners through the dedupe map.
                                int first = Corner(parts[1]);
                                // This is a fan from the first corner. A quad a,b,c,d becomes the
                                // triangles (a,c,b) and (a,d,c) after the reversal. A
                                // face with fewer than three corners adds nothing.
                                for (int i = 2; i < parts.Length - 1; i++)
                                {
                                    int b = Corner(parts[i]);
                                    int c = Corner(parts[i + 1]);
                                    // Reverse winding order to match the mirrored X axis.
                                    tri.Add(first);
                                    tri.Add(c);
                                    tri.Add(b);
                                }
                                break;
                            }
                    }
                }

                if (finalVerts.Count == 0)
                {
                    Plugin.Log.LogWarning("[ObjLoader] Empty mesh.");
                    return null;
                }

                var mesh = new Mesh
                {
                    name = Path.GetFileNameWithoutExtension(objPath)
                };
                // At 65000 or fewer vertices the 16-bit index format is kept. Above that, 32-bit
                // indices are needed so vertex indices do not wrap.
                if (finalVerts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(finalVerts);
                mesh.SetNormals(finalNorms);
                mesh.SetUVs(0, finalUVs);

                // One submesh per material group, in a stable order.
                var groupKeys = new List<string>(groups.Keys);
                // Submesh s and materials[s] both come from the same groupKeys order. Reordering
                // one without the other paints the wrong parts.
                mesh.subMeshCount = groupKeys.Count;
                for (int s = 0; s < groupKeys.Count; s++) mesh.SetTriangles(groups[groupKeys[s]], s);

                if (!anyNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var mtls = LoadMtl(objPath, mtlFile);

                // Shader pick — prefer pipeline lit shaders, sprite shader as the last resort.
                Shader chosenShader = customShader
                    ?? Shader.Find("Universal Render Pipeline/Lit") // URP
                    ?? Shader.Find("HDRP/Lit")                   // HDRP
                    ?? Shader.Find("Standard")                   // BiRP
                    ;

                // Scan for active lit shaders in live scene if standard find failed
                if (chosenShader == null)
                {
                    var allMats = Resources.FindObjectsOfTypeAll<Material>();
                    foreach (var m in allMats)
                    {
                        if (m != null && m.shader != null)
                        {
                            var sName = m.shader.name;
                            // This is a substring match by name, so any loaded shader whose name
                            // contains "Lit" or "Standard" can be picked.
                            if (sName.Contains("Lit") || sName.Contains("Standard"))
                            {
                                chosenShader = m.shader;
                                break;
                            }
                        }
                    }
                }

                if (chosenShader == null)
                {
                    chosenShader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Hidden/Internal-Colored");
                }

                var materials = new Material[groupKeys.Count];
                for (int s = 0; s < groupKeys.Count; s++)
                {
                    var key = groupKeys[s];
                    // Each group gets its own Material, so setting the color on one part does not
                    // recolor the others.
                    var mat = new Material(chosenShader); // SEPARATE instance per part

                    // Look up this group's color/texture from the MTL.
                    Mtl mtl = null;
                    if (mtls.TryGetValue(key, out var found)) mtl = found;
                    else if (mtls.Count > 0) foreach (var any in mtls.Values) { mtl = any; break; }

                    if (mtl != null)
                    {
                        var diffColor = mat.color = mtl.Color;

                        // Cover the common color property names across pipelines.
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", diffColor);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", diffColor);
                        if (mat.HasProperty("_MainColor")) mat.SetColor("_MainColor", diffColor);
                        if (mat.HasProperty("_Tint")) mat.SetColor("_Tint", diffColor);

                        // If a texture is named but fails to load, the texture comes back null and
                        // only the color properties are set.
                        Texture2D mainTex = mtl.TexPath != null ? LoadTexture(mtl.TexPath) : CreateSolidTexture(diffColor);

                        if (mainTex != null)
                        {
                            mat.mainTexture = mainTex;

                            // Map base diffuse textures explicitly
                            if (mat.HasProperty("_BaseMap"))
                                mat.SetTexture("_BaseMap", mainTex);
                            if (mat.HasProperty("_MainTex"))
                                mat.SetTexture("_MainTex", mainTex);
                        }
                    }
                    else
                    {
                        mat.color = Color.gray;
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.gray);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.gray);
                        var fallbackTex = CreateSolidTexture(Color.gray);
                        mat.mainTexture = fallbackTex;
                        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", fallbackTex);
                        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", fallbackTex);
                    }

                    materials[s] = mat;
                }
                var go = new GameObject(mesh.name);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = materials;
                go.transform.localScale = Vector3.one * scale;

                Plugin.Log.LogInfo($"[ObjLoader] Loaded \"{mesh.name}\": {finalVerts.Count} verts, " +
                    $"{materials.Length} mat(s), normals={(anyNormals ? "file" : "computed")}, bounds {mesh.bounds.size}.");
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[ObjLoader] Failed loading {objPath}: {e}");
                return null;
            }
        }

        /// <summary>
        /// Color starts as gray, so a newmtl block without a Kd line renders gray.
        /// </summary>
        private class Mtl { public string TexPath; public Color Color = Color.gray; }

        /// <summary>Parse <c>newmtl</c> blocks; each can carry a <c>Kd</c> diffuse color and a
        /// <c>map_Kd</c> texture (resolved relative to the OBJ's folder).</summary>
        private static Dictionary<string, Mtl> LoadMtl(string objPath, string mtlFile)
        {
            var result = new Dictionary<string, Mtl>();
            try
            {
                if (string.IsNullOrEmpty(mtlFile)) return result;
                string dir = Path.GetDirectoryName(objPath) ?? "";
                string mtlPath = Path.Combine(dir, mtlFile);
                if (!File.Exists(mtlPath)) return result;

                var inv = CultureInfo.InvariantCulture;
                Mtl cur = null;
                foreach (var raw in File.ReadLines(mtlPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("newmtl "))
                    {
                        cur = new Mtl();
                        // When the same newmtl name appears twice, the later block replaces the
                        // earlier one.
                        result[line.Substring(7).Trim()] = cur;
                    }
                    else if (cur != null)
                    {
                        if (line.StartsWith("Kd "))
                        {
                            // Diffuse color — this is what actually paints the parts.
                            var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            cur.Color = new Color(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv));
                        }
                        else if (line.StartsWith("map_Kd "))
                        {
                            var tex = line.Substring(7).Trim().Replace("\\", "/");
                            // Backslashes are converted and the texture path is joined to the
                            // OBJ's folder, so Windows-style relative paths still resolve.
                            cur.TexPath = Path.Combine(dir, tex);
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[ObjLoader] MTL parse failed: {e.Message}"); }
            // When parsing fails partway, the entries read so far are still returned.
            return result;
        }

        private static Texture2D LoadTexture(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // image's real size. The final true argument requests mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                var data = File.ReadAllBytes(path);
                // LoadImage is reached through reflection so the same build works whether
                // ImageConversion lives in its own module or in the core assembly. The older
                // instance method is tried last.
                var imageConv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                             ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                if (imageConv != null)
                {
                    var load = imageConv.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    if (load != null && (bool)load.Invoke(null, new object[] { tex, data })) return tex;
                }
                var m = typeof(Texture2D).GetMethod("LoadImage", new[] { typeof(byte[]) });
                if (m != null && (bool)m.Invoke(tex, new object[] { data })) return tex;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[ObjLoader] Texture load failed ({path}): {e.Message}"); }
            return null;
        }

        private static Texture2D CreateSolidTexture(Color color)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, color);
            // Apply uploads the pixel to the GPU. Without it, the texture would keep its initial
            // contents when rendered.
            tex.Apply();
            return tex;
        }
    }
}
