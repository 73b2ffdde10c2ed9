/*
 * Writes a diagnostic log of the build: its constants, the assembly path, the module version id
 * and a SHA-256 of the DLL. It then logs the damage values for qualities 1 to 8, and the owners of
 * Harmony patches on each overload of the listed crafting and blocking methods. Any exception
 * stops the remaining steps and is logged as a warning, so Log never throws to its caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
internal static class StormCraftBuildIdentity {
    internal const string Revision = "0.4.2Y";
    internal const string BuildId  = "0.4.2Y-FLIGHT-HELD-POSE-4b5b25e0706e448bbca1b269a33e574a";
    internal const string GrootSourceHash = "6AF58A04E7E3D5A2F05559A23D1B27FD7991E8A80D8223E21681B9459046F4E1";
    internal const string GrootModelHash = "173E416A2BA315349C392033811975BBCAF17E900545472B6990F7A096EF51F6";
    internal static void Log() {
        try {
            Assembly asm=typeof(StormCraftBuildIdentity).Assembly;
            using (System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
            using (FileStream f=File.OpenRead(asm.Location)) {
                Debug.Log("[FIT BUILD] revision="+Revision+" id="+BuildId+
                    " GrootSourceSHA256="+GrootSourceHash+" GrootModelSHA256="+GrootModelHash+
                    " path="+asm.Location+
                    " MVID="+asm.ManifestModule.ModuleVersionId+
                    " DLL_SHA256="+BitConverter.ToString(sha.ComputeHash(f)).Replace("-",""));
            }
            for (int quality=1;quality<=8;quality++) {
                // The throw damage is sampled with second argument 0, 0.5 and 1.
                Debug.Log("[STORM][DAMAGE TABLE] quality="+quality+" physical="+StormDamage.Physical(quality)+" lightning="+StormDamage.Lightning(quality)+" melee="+StormDamage.Melee(quality)+" throw0="+StormDamage.ThrowDamage(quality,0f)+" throw50="+StormDamage.ThrowDamage(quality,.5f)+" throw100="+StormDamage.ThrowDamage(quality,1f));
            }
            var specs=new(Type,string)[] {
                (typeof(Player),"GetAvailableRecipes"),(typeof(InventoryGui),"AddRecipeToList"),(typeof(InventoryGui),"UpdateRecipe"),
                (typeof(InventoryGui),"DoCrafting"),(typeof(InventoryGui),"CanRepair"),(typeof(Recipe),"GetRequiredStationLevel"),
                (typeof(Piece.Requirement),"GetAmount"),(typeof(Player),"HaveRequirements"),(typeof(Humanoid),"BlockAttack")
            };
            const BindingFlags bindings=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
            // Only instance methods are searched, so static overloads are skipped, and each
            // overload with the matching name is logged separately.
            foreach(var spec in specs) foreach(MethodInfo m in spec.Item1.GetMethods(bindings).Where(x=>x.Name==spec.Item2)) {
                // A null result means the method has no patches, and it is logged as "none".
                Patches patches=Harmony.GetPatchInfo(m);
                // Each entry pairs the Harmony owner id with the full name of its patch method,
                // covering all four patch kinds.
                string owners=patches==null?"none":string.Join("; ",patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).Select(p=>p.owner+":"+p.PatchMethod.DeclaringType.FullName+"."+p.PatchMethod.Name));
                Debug.Log("[FIT PATCH] "+m.DeclaringType.Name+"."+m+" => "+owners);
            }
        } catch(Exception e) { Debug.LogWarning("[FIT BUILD] identity audit failed: "+e); }
    }
}
