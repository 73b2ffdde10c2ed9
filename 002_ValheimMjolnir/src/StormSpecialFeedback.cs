/*
 * Gives special storm attacks their feedback: a quality-based knockback multiplier, short spark
 * bursts on the hammer, a synthesized block sound, and recoloured copies of the game's lightning
 * status effects while a slam charges. Anchor finds the transform that sparks and slam effects
 * attach to, and StaticArcs and SlamChargeEffect also relay each event through
 * StormMultiplayerVisual.Send. The local slam effects live in shared static state (slamEffects,
 * slamAnchor, lastSlamTick) and are rebuilt or reused on every charge call. They survive only
 * while charge calls keep arriving, so SlamWatch and RemoteSlamWatch must be polled to tear them
 * down about 0.8 seconds after the calls stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Configuration;

/// <summary>
/// Special storm attacks must feel impactful. This class ranks Knockback by
/// quality, adds a capped static spark burst and block sound, and shows the
/// borrowed lightning effects while a slam is charging.
/// </summary>
static class StormSpecialFeedback
{
    /// <summary>
    /// When this is null, Block only flashes the HUD and skips the sparks and sound.
    /// </summary>
    internal static MjolnirConfig Config;
    static AudioClip blockClip;
    static Transform slamAnchor;
    static GameObject[] lightningDonors;
    static float nextSlamLookup;
    static bool loggedDonors;
    static float lastSlamTick;
    static Material arcMaterial;
    /// <summary>
    /// Each index matches the same index in the donor array; an entry may be null or destroyed, and
    /// the next charge call recreates it.
    /// </summary>
    static readonly List<GameObject> slamEffects = new List<GameObject>();
    static readonly float[] knockback = { 0.30f,0.50f,0.60f,0.70f,0.80f,0.90f,1f };

    internal static float Knockback(ItemDrop.ItemData item)
    {
        // Quality is clamped to 1..7 before indexing, so quality 0 gives 0.30, quality 3 gives
        // 0.60 and quality 9 gives 1.0; a null item gives the full 1.
        return item == null ? 1f : knockback[Mathf.Clamp(item.m_quality,1,7)-1];
    }
    internal static Transform Anchor(Player p)
    {
        if (!p) return null;
        // A missing VisEquipment or right-hand socket makes the method return null, and callers
        // skip their effects.
        VisEquipment ve=p.GetComponent<VisEquipment>(); Transform h=ve==null?null:ve.m_rightHand;
        if (!h) return null;
        // Weapon-attached effects inherit this socket. Traditional vanilla, Reforged and owned attachments normally use Mjolnir's mesh child.
        Transform writhing = h.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "StormVisual78D");
        if (writhing != null) return writhing;
        MeshFilter mf=h.GetComponentsInChildren<MeshFilter>(false).FirstOrDefault(m=>m.sharedMesh!=null&&m.sharedMesh.name=="Jalledex_Mjolnir_Mesh");
        if (mf!=null) return mf.transform;
        // Lookup order is a named child, then a child with the named mesh, then the effects
        // helper, and finally the hand itself, so a live hand always yields a transform.
        return ValheimMjolnir.Presentation.MjolnirEffects.FindHammerEffectAnchor(h.gameObject) ?? h;
    }
    internal static void StaticArcs(Transform anchor, float intensity, float size = 1f)
    {
        // The relay is sent before the graphics check, so a process without rendering still
        // forwards the event; a null anchor sends nothing.
        if (anchor != null) StormMultiplayerVisual.Send(61, anchor.position, new Vector3(intensity,size,0f), default);
        // A Null graphics device means nothing is rendered, so no spark objects are built.
        if (anchor == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Cache a simple additive material once; do not allocate a hammer replica or particle component on every block.
        try {
            if (arcMaterial == null)
            {
                // Use an engine-owned shader. The native UIElements/Standard shader can be stripped from managed mod asset bundles,
                // which would silently hide the arcs while leaving movement, damage and sound intact.
                Shader s = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); if (s == null) return;
                arcMaterial = new Material(s); arcMaterial.color = Color.white;
            }
            intensity = Mathf.Clamp01(intensity);
            var renderers = anchor.GetComponentsInChildren<MeshFilter>(false);
            bool any = false; Bounds bounds = new Bounds(anchor.position, Vector3.zero);
            // The first usable renderer seeds the bounds, so the anchor's own position is not
            // pulled into the union; children whose names start with ReforgedRune are left out.
            foreach (var mf in renderers) { var r = mf.GetComponent<Renderer>(); if (r == null || mf.sharedMesh == null || mf.name.StartsWith("ReforgedRune")) continue; if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds); }
            var center = any ? bounds.center : anchor.position;
            // With no renderer the radius defaults to 0.28; a bounds extent of 1.2 is clamped to
            // 0.8, and a tiny one is raised to 0.15.
            float radius = Mathf.Clamp(any ? bounds.extents.magnitude : 0.28f, 0.15f, 0.8f);
            // Intensity 0 gives 1 spark, 0.5 gives 1 + floor(1.5) = 2, and 1 gives 4.
            int count = 1 + Mathf.FloorToInt(intensity * 3f);
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("StormStaticSpark"); go.transform.SetParent(anchor,false);
                // Positions are local to the anchor, so live sparks follow the moving hammer.
                var lr = go.AddComponent<LineRenderer>(); lr.sharedMaterial = arcMaterial; lr.useWorldSpace = false; lr.positionCount = 6;
                lr.startWidth = Mathf.Lerp(0.018f,0.045f,intensity) * size; lr.endWidth = 0.005f * size;
                lr.startColor = new Color(0.65f,0.95f,1f,0.7f); lr.endColor = new Color(0.18f,0.5f,1f,0.595f); lr.numCapVertices = 2;
                Vector3 start = center + UnityEngine.Random.onUnitSphere*radius*0.4f;
                // Spark length runs from 0.22 at intensity 0 to 0.85 at intensity 1, times size.
                Vector3 end = start + UnityEngine.Random.onUnitSphere*Mathf.Lerp(0.22f,0.85f,intensity)*size;
                for (int j = 0; j < 6; j++) {
                    // The two endpoints stay on the straight line, and the four inner points are
                    // jittered by up to 0.12 × size to make the zigzag.
                    Vector3 p = Vector3.Lerp(start,end,j/5f); if (j > 0 && j < 5) p += UnityEngine.Random.insideUnitSphere*0.12f*size;
                    // World points are converted into the anchor's space because useWorldSpace is
                    // off.
                    lr.SetPosition(j, anchor.InverseTransformPoint(p)); }
                // Every call creates fresh objects, and each one removes itself after 0.14
                // seconds.
                UnityEngine.Object.Destroy(go,0.14f);
            }
        } catch (Exception e) { Debug.LogWarning("Stormcaller spark feedback: "+e.Message); }
    }
    static AudioClip MakeBlockClip()
    {
        // The clip is 0.38 s at 24000 Hz, or 9120 mono samples. The fixed seed makes every
        // generated clip identical.
        const int rate=24000; int samples=(int)(rate*0.38f); float[] d=new float[samples]; var r=new System.Random(8291); float prev=0;
        // prev is a one-pole low-pass of the noise, so n - prev below is the high-passed hiss.
        for(int i=0;i<samples;i++){float t=i/(float)rate; float n=(float)(r.NextDouble()*2-1); prev+=(n-prev)*0.12f;
            // Three sine partials decay together with exp(-16t), down to about 0.2% of their start
            // by the end of the clip.
            float ring=(0.45f*Mathf.Sin(2*Mathf.PI*673*t)+0.28f*Mathf.Sin(2*Mathf.PI*1123*t)+0.19f*Mathf.Sin(2*Mathf.PI*1901*t))*Mathf.Exp(-t*16);
            // The crackle starts 35 ms in, decays faster than the ring, and pulses through the
            // sine gate, which swings between 0 and 1.
            float spark=t>0.035f?(n-prev)*0.36f*Mathf.Exp(-(t-.035f)*19)*(.5f+.5f*Mathf.Sin(t*210)):0;
            // The sum is clamped to ±0.95, and the first 18 samples (0.75 ms) ramp in from zero.
            d[i]=Mathf.Clamp(ring+spark,-0.95f,0.95f)*Mathf.Min(1,i/18f);}
        var clip=AudioClip.Create("Stormcaller enhanced block clang and crack",samples,1,rate,false); clip.SetData(d,0); return clip;
    }
    static GameObject[] LightningDonors()
    {
        // Once a non-empty list is found it is kept for the rest of the session.
        if (lightningDonors != null && lightningDonors.Length > 0) return lightningDonors;
        // While the list is empty, the reflection lookup runs at most once per second.
        if (ObjectDB.instance == null || Time.time < nextSlamLookup) return Array.Empty<GameObject>();
        nextSlamLookup = Time.time + 1f;
        try
        {
            // Borrow Valheim's lightning status effect, which owns the authentic
            // shaders/materials/lights/sounds. Do NOT instantiate the monster's
            // Lightning prefab: that prefab contains attack Collider children and
            // would place a lethal monster hitbox around the equipped hammer.
            FieldInfo selector=AccessTools.Field(typeof(Character),"s_statusEffectLightning");
            // If the static field is missing or not an int, the hash of the plain name is used
            // instead.
            int code=selector!=null&&selector.GetValue(null) is int i?i:"Lightning".GetStableHashCode();
            MethodInfo get=AccessTools.Method(typeof(ObjectDB),"GetStatusEffect",new[]{typeof(int)});
            object se=get?.Invoke(ObjectDB.instance,new object[]{code});
            FieldInfo start=se==null?null:AccessTools.Field(se.GetType(),"m_startEffects");
            var list=start?.GetValue(se) as EffectList;
            // Missing effects, fields or prefabs all end in an empty array, not null; duplicate
            // prefabs are collapsed.
            lightningDonors = list?.m_effectPrefabs?.Where(x=>x!=null&&x.m_prefab!=null).Select(x=>x.m_prefab)
                .Distinct().ToArray() ?? Array.Empty<GameObject>();
            if(lightningDonors.Length>0&&!loggedDonors){loggedDonors=true;
                Debug.Log("Stormcaller Slam electrocution donors: "+string.Join(", ",lightningDonors.Select(x=>x.name)));
            }
        }
        catch(Exception e){Debug.LogWarning("Stormcaller Slam electrocution lookup: "+e.Message);}
        // After an exception this may still be the earlier empty or null value, which is
        // normalised to an empty array.
        return lightningDonors ?? Array.Empty<GameObject>();
    }

    /// <summary>
    /// Must be called regularly, because nothing else stops the local slam effects once charge
    /// calls end.
    /// </summary>
    internal static void SlamWatch(Player p)
    {
        // Yanking the hammer from your hand is followed by one observed release
        // and was leaving light/loop audio behind. Do not require another swing.
        if (slamEffects.Count > 0 && (!p || p.IsDead() || p.RightItem == null || Time.time - lastSlamTick > .8f)) StopSlamEffect();
    }
    internal static void StopSlamEffect()
    {
        // Deactivating first hides the effect and its audio at once, since Destroy only takes
        // effect at the end of the frame.
        foreach (GameObject fx in slamEffects) if (fx) { fx.SetActive(false); UnityEngine.Object.Destroy(fx); }
        // Clearing the anchor makes the next charge call treat its anchor as new.
        slamEffects.Clear(); slamAnchor = null;
    }
    static GameObject CreateLocalSlamEffect(GameObject donor, Transform anchor)
    {
        bool oldInit = ZNetView.m_forceDisableInit;
        GameObject fx = null;
        try
        {
            // The flag is raised only during Instantiate so any ZNetView on the donor skips its
            // initialisation; the finally block restores the previous value even when Instantiate
            // throws.
            ZNetView.m_forceDisableInit = true;
            // On failure the partial instance is destroyed before the exception is rethrown to the
            // caller.
            fx = UnityEngine.Object.Instantiate(donor,anchor.position,anchor.rotation,anchor);
            ValheimMjolnir.Presentation.MjolnirEffects.SanitizeLocalPresentationInstance(fx);
            return fx;
        }
        catch { if(fx)UnityEngine.Object.Destroy(fx);throw;}
        finally { ZNetView.m_forceDisableInit = oldInit; }
    }
    static GameObject ConfigureSlamDonor(GameObject donor, Transform anchor)
    {
        GameObject fx=CreateLocalSlamEffect(donor,anchor);
        fx.name="StormSlamElectrocution_"+donor.name;
        // Valheim effect prefabs are usually absolute VFX; only their local scale may be adjusted.
        var ps=donor.transform.localScale*0.45f; var p=anchor.lossyScale;
        // Dividing by the parent's world scale leaves the copy at 0.45 of the donor's own scale in
        // world terms: with donor scale 1 and anchor scale 0.5, local scale 0.9 gives world 0.45.
        // The 0.001 floor avoids dividing by zero.
        fx.transform.localScale=new Vector3(ps.x/Mathf.Max(.001f,Mathf.Abs(p.x)),ps.y/Mathf.Max(.001f,Mathf.Abs(p.y)),ps.z/Mathf.Max(.001f,Mathf.Abs(p.z)));
        // Reuse the identical Valheim lightning materials/lights/meshes. Shift the
        // hue toward the Stormcaller accent and soften them for a reusable effect.
        foreach(var particle in fx.GetComponentsInChildren<ParticleSystem>(true)){
            var main=particle.main;
            main.startColor=new ParticleSystem.MinMaxGradient(
                new Color(0.22f,0.48f,0.85f,0.55f),
                new Color(0.42f,0.72f,1f,0.7f));
            // Only gradients that are already enabled are replaced, so particles without
            // colour-over-lifetime keep the new start colour alone.
            var color=particle.colorOverLifetime;
            if(color.enabled){
                var g=new Gradient();
                g.SetKeys(
                    new[]{new GradientColorKey(new Color(0.3f,0.6f,1f),0),new GradientColorKey(new Color(0.2f,0.4f,0.8f),1)},
                    new[]{new GradientAlphaKey(.65f,0),new GradientAlphaKey(.45f,.65f),new GradientAlphaKey(0,1)});
                color.color=new ParticleSystem.MinMaxGradient(g);
            }
        }
        foreach(var light in fx.GetComponentsInChildren<Light>(true)){
            light.color=new Color(0.28f,0.55f,1f);
            light.intensity*=0.55f;
            light.range*=0.8f;
        }
        foreach(var lr in fx.GetComponentsInChildren<LineRenderer>(true)){
            lr.startColor=new Color(0.35f,0.65f,1f,0.65f);
            lr.endColor=new Color(0.18f,0.42f,0.9f,0.35f);
        }
        // The instance is still kept so its slot lines up with the donor index, and its audio is
        // still handled by the callers.
        if(donor.name.IndexOf("Lightning_red",StringComparison.OrdinalIgnoreCase)>=0){
            // Valheim’s red effect is a continuous-beam shader. Silence its
            // particles, renderers and lights entirely.
            foreach(var sys in fx.GetComponentsInChildren<ParticleSystem>(true)){sys.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var e=sys.emission;e.enabled=false;}
            foreach(var r in fx.GetComponentsInChildren<Renderer>(true))r.enabled=false;
            foreach(var l in fx.GetComponentsInChildren<Light>(true))l.enabled=false;
        }
        return fx;
    }
    // Replica state is per attack. Never retain/iterate state from another
    // observed player after this player stops swinging or changes targets.
    sealed class RemoteSlamState { internal Transform anchor; internal float seen; internal readonly List<GameObject> effects = new List<GameObject>(); }
    /// <summary>
    /// Keyed by the caller's id; each entry keeps its own anchor, last-seen time and effect list.
    /// </summary>
    static readonly Dictionary<long, RemoteSlamState> remoteSlams = new Dictionary<long, RemoteSlamState>();
    static void ClearRemoteSlam(RemoteSlamState st) { foreach(var fx in st.effects) if(fx){fx.SetActive(false);UnityEngine.Object.Destroy(fx);} st.effects.Clear(); }
    internal static void RemoteSlamWatch()
    {
        // The keys are copied first so entries can be removed while looping.
        foreach(long id in remoteSlams.Keys.ToArray()) {
            RemoteSlamState st = remoteSlams[id];
            // Remote entries age on unscaled time, while the local path uses Time.time, so the
            // remote timeout ignores time scaling.
            if (!st.anchor || Time.unscaledTime - st.seen > .8f) { ClearRemoteSlam(st); remoteSlams.Remove(id); }
        }
    }
    internal static void RemoteSlamCharge(long id, Transform anchor, MjolnirConfig c, float intensity)
    {
        RemoteSlamState st;
        if(!remoteSlams.TryGetValue(id,out st)) { st = new RemoteSlamState(); remoteSlams[id] = st; }
        // When the anchor changes, the old copies are destroyed and new ones are built under the
        // new anchor below.
        if(st.anchor!=anchor){ClearRemoteSlam(st);st.anchor=anchor;}
        st.seen=Time.unscaledTime;
        GameObject[] donors=LightningDonors();
        // Without donors, each charge call falls back to small 0.4-size sparks.
        if(donors.Length==0){StaticArcs(anchor,intensity,.4f);return;}
        while(st.effects.Count<donors.Length) st.effects.Add(null);
        for(int i=0;i<donors.Length;i++){
            if(!st.effects[i]) st.effects[i]=ConfigureSlamDonor(donors[i],anchor);
            var audios=st.effects[i].GetComponentsInChildren<AudioSource>(true);
            // Remote audio is fully 3D and fades between 4 and 45 metres; it is re-muted every
            // call so config changes apply mid-charge.
            foreach(var a in audios){a.mute=!c.EnablePowerAudio.Value;a.spatialBlend=1;a.minDistance=4f;a.maxDistance=45f;}
        }
    }
    internal static void SlamChargeEffect(Transform anchor, MjolnirConfig config, float intensity)
    {
        // A missing anchor or config ends any running slam effect.
        if (!anchor || config == null) { StopSlamEffect(); return; }
        StormMultiplayerVisual.Send(62, anchor.position, new Vector3(intensity,0,0), default);
        // Switching anchors tears down effects parented to the old one before new ones are
        // created.
        if (slamAnchor != anchor) { StopSlamEffect(); slamAnchor = anchor; }
        // SlamWatch compares against this time to stop the effect 0.8 s after the last call.
        lastSlamTick = Time.time;
        GameObject[] donors = LightningDonors();
        if(donors.Length==0){StaticArcs(anchor,intensity,.4f);return;}
        // Any failure removes all local slam effects instead of leaving a partial set.
        try {
            while(slamEffects.Count<donors.Length) slamEffects.Add(null);
            for(int i=0;i<donors.Length;i++){
                GameObject fx=slamEffects[i];
                // Slots that are empty or destroyed are rebuilt, so a lost copy comes back on the
                // next tick.
                if(!fx){fx=ConfigureSlamDonor(donors[i],anchor);slamEffects[i]=fx;}
                var audios=fx.GetComponentsInChildren<AudioSource>(true);
                foreach(var a in audios) a.mute=!config.EnablePowerAudio.Value;
            }
        } catch(Exception e){Debug.LogWarning("Stormcaller Slam electrocution effect: "+e.Message);StopSlamEffect();}
    }
    internal static void Block(Player p)
    {
        // Only the local player's blocks produce this feedback.
        if (!p || p != Player.m_localPlayer) return;
        StormLegacyHud.FlashBlock(p);
        if (Config == null) return;
        try {
            // A block always draws the full burst: four sparks at size 1.
            Transform anchor=Anchor(p); if(anchor!=null)StaticArcs(anchor,1,1f);
            if (!Config.EnablePowerAudio.Value) return;
            // The clip is built once, on the first block with audio enabled, and reused after
            // that.
            if(blockClip==null)blockClip=MakeBlockClip();
            var go = new GameObject("StormEnhancedBlockAudio"){transform={position=anchor!=null?anchor.position:p.transform.position}};
            // A low spatial blend keeps the clang mostly 2D, so it sounds the same wherever the
            // camera is.
            var src=go.AddComponent<AudioSource>(); src.playOnAwake=false; src.spatialBlend=.15f; src.dopplerLevel=0; src.clip=blockClip;
            // The config volume is scaled by 0.8 and clamped: 0.5 gives 0.4, while 1.5 gives 1.2,
            // which is clamped to 1.
            src.volume=Mathf.Clamp01(Config.PowerAudioVolume.Value * 0.8f);src.Play();
            // The object lives 0.55 s, longer than the 0.38 s clip, so playback finishes before
            // removal.
            UnityEngine.Object.Destroy(go,.55f);
        } catch(Exception e){Debug.LogWarning("Stormcaller enhanced block feedback: "+e.Message);}
    }
}
