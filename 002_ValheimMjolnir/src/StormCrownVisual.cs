/*
 * Swaps a weapon's mesh for a copy that also carries a faceted glowing gem and five root fingers,
 * once its quality reaches 8, and swaps it back below that. Gem and Roots build small procedural
 * meshes, Blue derives an emissive material from the weapon's own first material, and Ensure joins
 * both meshes into the weapon mesh as two extra submeshes. Apply walks a hierarchy and assigns
 * either the baked or the remembered original mesh and materials. Two Harmony postfixes call Apply
 * whenever an item is attached to equipment and on each slow update of a dropped item. The baked
 * mesh and both material sets are static, made once from the first matching renderer and shared by
 * every later one.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

internal static class StormCrownVisual {
    static Mesh gemMesh, prongMesh;
    static Material gemMaterial;
    /// <summary>
    /// Gem and root vertices are scaled by this and then shifted by SettingOffset in Append; the
    /// gem's top ring at y .375 ends up at .375*0.48+0.046 = 0.226 in weapon space.
    /// </summary>
    const float SettingScale = 0.48f;
    static readonly Vector3 SettingOffset = new Vector3(0, 0.046f, 0);
    static Mesh originalMesh, crownMesh;
    static Material[] originalMaterials, crownMaterials;
    /// <summary>
    /// Keeps the refusal warning in Ensure to a single log entry.
    /// </summary>
    static bool prepWarned;
    /// <summary>
    /// Instance id of the last Player warned about, so Apply warns once per player rather than
    /// every call.
    /// </summary>
    static int lastMissingPlayer;

    /// <summary>
    /// Gives every triangle its own three vertices, so RecalculateNormals yields flat faces instead
    /// of smoothing across edges.
    /// </summary>
    static void Triangle(System.Collections.Generic.List<Vector3> verts, System.Collections.Generic.List<Vector2> uv,
        System.Collections.Generic.List<int> tris, Vector3 a, Vector3 b, Vector3 c) {
        int o = verts.Count;
        verts.Add(a); verts.Add(b); verts.Add(c);
        uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up);
        tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
    }
    /// <summary>
    /// Builds three 8-point rings (narrow bottom, wide girdle, medium top), joins neighbouring
    /// rings with two triangles per segment and fans both end rings to a centre point: 8 × 6 = 48
    /// triangles, 144 vertices. Cached after the first call.
    /// </summary>
    static Mesh Gem() {
        if (gemMesh) return gemMesh;
        var v = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>(); var tris = new System.Collections.Generic.List<int>();
        float[] rr = { .045f, .138f, .094f }, yy = { .195f, .282f, .375f };
        Vector3 Pt(int ring, int i) {
            float a = i * Mathf.PI * 2 / 8 + .3926991f;
            return new Vector3(rr[ring] * Mathf.Cos(a), yy[ring], rr[ring] * Mathf.Sin(a));
        }
        for (int i = 0; i < 8; i++) {
            int j = (i + 1) % 8;
            for (int g = 0; g < 2; g++) { Triangle(v,uv,tris,Pt(g,i),Pt(g+1,i),Pt(g,j)); Triangle(v,uv,tris,Pt(g,j),Pt(g+1,i),Pt(g+1,j)); }
            Triangle(v,uv,tris,Pt(2,i),new Vector3(0,yy[2],0),Pt(2,j));
            Triangle(v,uv,tris,Pt(0,j),new Vector3(0,yy[0],0),Pt(0,i));
        }
        gemMesh = new Mesh(); gemMesh.name = "Crown Jewel faceted blue stone";
        gemMesh.SetVertices(v); gemMesh.SetUVs(0, uv); gemMesh.SetTriangles(tris, 0); gemMesh.RecalculateNormals(); gemMesh.RecalculateBounds();
        return gemMesh;
    }
    static Mesh Roots() {
        if (prongMesh) return prongMesh;
        var v = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>(); var tris = new System.Collections.Generic.List<int>();
        // Each of the five fingers follows five ring centres; r is the outward distance, y the
        // height and th the tube radius, which thins toward the tip.
        float[] r = { .081f, .125f, .157f, .140f, .101f }, y = { .122f, .195f, .262f, .322f, .356f }, th = { .035f, .033f, .027f, .020f, .009f };
        for (int p = 0; p < 5; p++) {
            // Spreads the fingers evenly at 72° steps, with a small fixed rotation so they don't
            // line up with the gem's facets.
            float a = p*Mathf.PI*2/5+.23f;
            var outward = new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
            var side = new Vector3(-outward.z,0,outward.x);
            int o = v.Count;
            // Ring vertices form a circle in the plane spanned by outward and up-free side
            // vectors; u runs around the ring and v from 0 at the base to 1 at the last ring.
            for (int s = 0; s < r.Length; s++) {
                var center = outward*r[s] + Vector3.up*y[s];
                for (int i = 0; i < 8; i++) {
                    float ang=i*Mathf.PI*2/8; v.Add(center + th[s]*(outward*Mathf.Cos(ang)+side*Mathf.Sin(ang))); uv.Add(new Vector2(i/8f,s/(float)(r.Length-1)));
                }
            }
            // Joins ring s to ring s+1 with two triangles per segment; b0 and b1 are the same
            // positions eight vertices further along.
            for (int s = 0; s < r.Length-1; s++) for (int i=0;i<8;i++) {
                int a0=o+s*8+i,a1=o+s*8+(i+1)%8,b0=a0+8,b1=a1+8; tris.Add(a0);tris.Add(b0);tris.Add(a1);tris.Add(a1);tris.Add(b0);tris.Add(b1);
            }
            // Closes each finger with a cone from its last ring to a tip raised .004 above it; per
            // finger 41 vertices and 72 triangles, so 205 and 360 in total.
            int tip=v.Count; v.Add(outward*r[r.Length-1]+Vector3.up*(y[y.Length-1]+.004f)); uv.Add(new Vector2(.5f,1));
            for(int i=0;i<8;i++){tris.Add(o+(r.Length-1)*8+i);tris.Add(tip);tris.Add(o+(r.Length-1)*8+(i+1)%8);}
        }
        prongMesh = new Mesh(); prongMesh.name="Crown jewel five wooden root fingers"; prongMesh.SetVertices(v); prongMesh.SetUVs(0,uv); prongMesh.SetTriangles(tris,0); prongMesh.RecalculateNormals(); prongMesh.RecalculateBounds();
        return prongMesh;
    }
    /// <summary>
    /// Returns the cached material, or null when none is cached and no donor is given. Copying the
    /// donor keeps its shader; each setting is guarded by HasProperty, so only names that shader
    /// exposes are changed.
    /// </summary>
    static Material Blue(Material donor) {
        if (gemMaterial) return gemMaterial;
        if (!donor) return null;
        gemMaterial = new Material(donor); gemMaterial.name = "Crown jewel soft sapphire emission";
        var bluePixels = new Color32(42, 143, 245, 255);
        var blueAlbedo = new Texture2D(2, 2, TextureFormat.RGBA32, false, false); blueAlbedo.name = "Crown sapphire albedo";
        blueAlbedo.SetPixels32(new[] { bluePixels, bluePixels, bluePixels, bluePixels }); blueAlbedo.Apply();
        var blueEmission = new Texture2D(2, 2, TextureFormat.RGBA32, false, false); blueEmission.name = "Crown sapphire emission";
        var whitePixels = new Color32(255, 255, 255, 255);
        blueEmission.SetPixels32(new[] { whitePixels, whitePixels, whitePixels, whitePixels }); blueEmission.Apply();
        // A blue 2×2 albedo with a white tint leaves the surface colour set by the texture alone.
        foreach(var property in new[]{"_MainTex","_BaseMap"}) if(gemMaterial.HasProperty(property)){gemMaterial.SetTexture(property,blueAlbedo);gemMaterial.SetTextureScale(property,Vector2.one);gemMaterial.SetTextureOffset(property,Vector2.zero);}
        foreach(var property in new[]{"_Color","_BaseColor"}) if(gemMaterial.HasProperty(property)){gemMaterial.SetColor(property,Color.white);}
        // Clearing normal and mask maps along with their keywords stops the donor's detail
        // textures from mapping onto the gem's placeholder UVs.
        foreach(var property in new[]{"_BumpMap","_NormalMap","_MetallicGlossMap","_MaskMap"}) if(gemMaterial.HasProperty(property)){gemMaterial.SetTexture(property,null);}
        foreach(var property in new[]{"_EmissionMap","_EmissiveTex"}) if(gemMaterial.HasProperty(property)){gemMaterial.SetTexture(property,blueEmission);gemMaterial.SetTextureScale(property,Vector2.one);gemMaterial.SetTextureOffset(property,Vector2.zero);}
        foreach(var keyword in new[]{"_NORMALMAP","_METALLICGLOSSMAP"}) gemMaterial.DisableKeyword(keyword);
        if(gemMaterial.HasProperty("_Metallic")) gemMaterial.SetFloat("_Metallic",.25f);
        foreach(var property in new[]{"_Glossiness","_Smoothness"}) if(gemMaterial.HasProperty(property)) gemMaterial.SetFloat(property,.82f);
        // In Unity's CullMode a value of 0 turns culling off, so both sides of each face render.
        if(gemMaterial.HasProperty("_Cull")) gemMaterial.SetFloat("_Cull",0f);
        if (gemMaterial.HasProperty("_EmissionColor")) gemMaterial.SetColor("_EmissionColor", new Color(.12f,.45f,.9f));
        gemMaterial.EnableKeyword("_EMISSION");
        UnityEngine.Debug.Log("[CROWN][MATERIAL] using live donor shader=" + gemMaterial.shader.name + " supported=" + gemMaterial.shader.isSupported);
        return gemMaterial;
    }
    /// <summary>
    /// Copies a mesh's vertices (scaled and offset), normals and UVs onto the combined lists and
    /// adds its triangles as one new submesh. Indices shift by the vertex count already present:
    /// with 38437 existing vertices, gem index 0 becomes 38437.
    /// </summary>
    static void Append(Mesh mesh, System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector3> normals, System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int[]> indices) {
        int offset = vertices.Count;
        foreach (var vertex in mesh.vertices) vertices.Add(vertex * SettingScale + SettingOffset);
        normals.AddRange(mesh.normals);
        uv.AddRange(mesh.uv);
        indices.Add(mesh.GetTriangles(0).Select(i => i + offset).ToArray());
    }
    /// <summary>
    /// Returns the filter's transform when its mesh is recognised as the weapon's and a crown mesh
    /// exists (baking it on first success), otherwise null. Apply treats null as "skip this
    /// filter".
    /// </summary>
    internal static Transform Ensure(MeshFilter f) {
        if(f == null || f.sharedMesh == null) return null;
        var currentMesh=f.sharedMesh; var currentMaterials=f.GetComponent<MeshRenderer>()?.sharedMaterials;
        // Matches on the cached originals, on the baked mesh's own name prefix, or on a
        // fingerprint of vertex count, five submeshes and a material name prefix.
        var isStormbreakerMesh=currentMesh==originalMesh||currentMesh==crownMesh||currentMesh.name.StartsWith("Stormcaller textured 79",StringComparison.Ordinal)||
            (currentMesh.vertexCount==38437&&currentMesh.subMeshCount==5&&currentMaterials!=null&&currentMaterials.Any(m=>m!=null&&m.name.StartsWith("Stormbreaker79",StringComparison.Ordinal)));
        if(!isStormbreakerMesh) return null;
        // Only the first matching mesh is baked; every later match reuses that result rather than
        // its own mesh and materials.
        if(crownMesh!=null) return f.transform;
        var materials = currentMaterials;
        if (f.sharedMesh.subMeshCount != 5 || materials == null || materials.Length != 5 || materials[0] == null) {
            if (!prepWarned) { prepWarned = true; UnityEngine.Debug.LogWarning("[CROWN][MESH] canonical preparation refused mesh=" + f.sharedMesh.name + " submeshes=" + f.sharedMesh.subMeshCount + " materials=" + (materials == null ? -1 : materials.Length)); }
            return null;
        }
        // If no material can be made, nothing is cached, so the next call tries again.
        var crown = Blue(materials[0]); if (!crown) return null;
        var v = new System.Collections.Generic.List<Vector3>(f.sharedMesh.vertices);
        var n = new System.Collections.Generic.List<Vector3>(f.sharedMesh.normals);
        var uv = new System.Collections.Generic.List<Vector2>(f.sharedMesh.uv);
        var indices = new System.Collections.Generic.List<int[]>();
        for (int i = 0; i < f.sharedMesh.subMeshCount; i++) indices.Add(f.sharedMesh.GetTriangles(i));
        Append(Gem(), v, n, uv, indices);
        Append(Roots(), v, n, uv, indices);
        var mesh = new Mesh { name = "Stormcaller textured 79 Crown Level 2" };
        // 16-bit indices can address only 65536 vertices, so larger combined meshes need 32-bit
        // indices.
        if (v.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv);
        mesh.subMeshCount = indices.Count;
        for (int i = 0; i < indices.Count; i++) mesh.SetTriangles(indices[i], i);
        mesh.RecalculateBounds(); mesh.RecalculateTangents();
        originalMesh = f.sharedMesh; originalMaterials = materials;
        // Seven materials for seven submeshes: the five originals, the gem material for submesh 5
        // and the fourth original material for the roots in submesh 6.
        crownMaterials = materials.Concat(new[] { crown, materials[3] }).ToArray();
        crownMesh = mesh;
        UnityEngine.Debug.Log("[CROWN][MESH] baked Level 2 jewel and roots into weapon renderer: vertices=" + mesh.vertexCount + " submeshes=" + mesh.subMeshCount + " gemBounds=" + Gem().bounds + " settingOffset=" + SettingOffset + " settingScale=" + SettingScale);
        return f.transform; 
    }
    internal static void SyncHeld(Player p) {
        if(p==null)return; var data=p.RightItem;
        if(!StormRecallMemory.IsStormbreaker(data))return;
        Apply(p,data.m_quality);
    }
    internal static void Apply(UnityEngine.Component root,int quality) {
        if(root==null)return;
        try{
            int usable=0;
            foreach(var f in root.GetComponentsInChildren<MeshFilter>(true)){
                if(Ensure(f)==null)continue;
                usable++;
                var r=f.GetComponent<MeshRenderer>();
                if(r==null)continue;
                // Quality 8 or more selects the crown set; anything lower restores the originals,
                // so lowering quality undoes the swap.
                var desiredMesh=quality>=8?crownMesh:originalMesh;
                var desired=quality>=8?crownMaterials:originalMaterials;
                if(desiredMesh==null||desired==null)continue;
                // Reassigns only when mesh or material count differs, which keeps repeated calls
                // from the slow update from logging or reassigning every time.
                if(f.sharedMesh!=desiredMesh||r.sharedMaterials.Length!=desired.Length){
                    f.sharedMesh=desiredMesh; r.sharedMaterials=desired;
                    UnityEngine.Debug.Log("[CROWN][VISUAL] quality="+quality+" mesh="+desiredMesh.name+" submeshes="+desiredMesh.subMeshCount+" active="+f.gameObject.activeInHierarchy+" renderer="+r.enabled+" root="+root.name);
                }
            }
            // Lists at most 35 candidate meshes as name, mesh name, vertex count and submesh count
            // to show why nothing matched.
            if(usable==0 && quality>=8 && root is Player && lastMissingPlayer!=root.GetInstanceID()){lastMissingPlayer=root.GetInstanceID();UnityEngine.Debug.LogWarning("[CROWN][VISUAL] equipped Level 2 has no usable canonical mesh; candidates="+string.Join("; ",root.GetComponentsInChildren<MeshFilter>(true).Where(x=>x.sharedMesh!=null).Select(x=>x.name+":"+x.sharedMesh.name+":"+x.sharedMesh.vertexCount+":"+x.sharedMesh.subMeshCount).Take(35)));}
        }catch(Exception e){UnityEngine.Debug.LogWarning("[CROWN][VISUAL] "+e);}
    }
}
[HarmonyPatch(typeof(VisEquipment), "AttachItem")]
internal static class StormCrownEquipment {
    /// <summary>
    /// Harmony fills __5 with the patched method's argument at index 5, which is forwarded as the
    /// quality; the attached object returned by AttachItem is the hierarchy searched.
    /// </summary>
    static void Postfix(int __5, UnityEngine.GameObject __result) {
        if (__result != null) StormCrownVisual.Apply(__result.transform, __5);
    }
}
[HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
internal static class StormCrownDropped {
    /// <summary>
    /// Runs on every slow update of a dropped item, keeping its model in step with its quality
    /// while it lies on the ground.
    /// </summary>
    static void Postfix(ItemDrop __instance) {
        var item=__instance.m_itemData;
        if(item!=null&&StormRecallMemory.IsStormbreaker(item))
            StormCrownVisual.Apply(__instance,item.m_quality);
    }
}
