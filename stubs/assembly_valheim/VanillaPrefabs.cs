// Stand-in door for the host program (the real game has no such class): builds the game's own prefabs that the
// add-ons name (weapons, materials, armour, stations, a cooking foundry, a few creatures, the player) as plain
// GameObjects with their ItemDrop/Piece/Character data. The stats are plain values, not the game's; the models
// are blank placeholders.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimStandIn
{
    public static class VanillaPrefabs
    {
        /// <summary>The materials the add-ons' recipes name (prefab name, display name, stack size).</summary>
        static readonly (string prefab, string name, int stack)[] s_materials =
        {
            ("Wood", "Wood", 50), ("Stone", "Stone", 50), ("FineWood", "Fine wood", 50), ("RoundLog", "Core wood", 50),
            ("ElderBark", "Ancient bark", 50), ("Root", "Root", 50), ("Tar", "Tar", 50), ("YggdrasilWood", "Yggdrasil wood", 50),
            ("Sap", "Sap", 50), ("Blackwood", "Blackwood", 50), ("Bloodstone", "Bloodstone", 50), ("Frostwood", "Frostwood", 50),
            ("WrithanRoot", "Writhan root", 50), ("Bronze", "Bronze", 50), ("Iron", "Iron", 50), ("Silver", "Silver", 50),
            ("Gold", "Gold", 50), ("BlackMetal", "Black metal", 50), ("FlametalNew", "Flametal", 50), ("Chain", "Chain", 50),
            ("Eitr", "Refined eitr", 50), ("Thunderstone", "Thunder stone", 50), ("TrollHide", "Troll hide", 50),
            ("LoxPelt", "Lox pelt", 50), ("ScaleHide", "Scale hide", 50), ("HardAntler", "Hard antler", 50),
            ("CharredBone", "Charred bone", 50), ("Obsidian", "Obsidian", 50), ("Carapace", "Carapace", 50),
            ("CelestialFeather", "Celestial feather", 50), ("NornThread", "Norn thread", 50), ("MoltenCore", "Molten core", 50),
            ("ProustitePowder", "Proustite powder", 50), ("FrostCore", "Frost core", 50), ("OrbThunderBlood", "Thunder blood orb", 50),
            ("GemstoneRed", "Bloodstone gem", 50), ("CrownJewel", "Crown jewel", 10), ("FrozenFuel", "Liquid frost", 50),
        };

        static readonly string[] s_stations = { "piece_workbench", "forge", "blackforge", "piece_magetable" };

        /// <summary>A few of the game's own recipes, one at each station (item, station, material, amount).</summary>
        static readonly (string item, string station, string material, int amount)[] s_recipes =
        {
            ("Club", "piece_workbench", "Wood", 6), ("MaceSilver", "forge", "Wood", 10),
            ("Battleaxe", "blackforge", "Wood", 10), ("StaffLightning", "piece_magetable", "Wood", 10),
        };

        static GameObject s_container;
        static Sprite s_icon;
        static Mesh s_box;
        static Material s_material;

        public static List<GameObject> Items { get; } = new List<GameObject>();
        public static List<GameObject> Pieces { get; } = new List<GameObject>();
        public static List<GameObject> Creatures { get; } = new List<GameObject>();
        public static List<StatusEffect> StatusEffects { get; } = new List<StatusEffect>();
        public static List<Recipe> Recipes { get; } = new List<Recipe>();
        public static GameObject Player { get; private set; }

        /// <summary>Every prefab that goes into ZNetScene.</summary>
        public static IEnumerable<GameObject> All()
        {
            foreach (var p in Items) yield return p;
            foreach (var p in Pieces) yield return p;
            foreach (var p in Creatures) yield return p;
            yield return Player;
        }

        /// <summary>Builds the prefabs under an inactive holder (so they never wake) and their words in Localization.</summary>
        public static void Create()
        {
            Destroy();
            s_container = new GameObject("_VanillaPrefabs");
            s_container.SetActive(false);
            Object.DontDestroyOnLoad(s_container);
            var texture = new Texture2D(1, 1);
            s_icon = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            s_box = Box(new Vector3(0.1f, 1f, 0.1f));
            s_material = new Material(Shader.Find("Standard")) { name = "placeholder" };

            foreach (var (prefab, name, stack) in s_materials)
            {
                var shared = Shared(prefab, name, ItemDrop.ItemData.ItemType.Material);
                shared.m_maxStackSize = stack;
                Item(prefab, shared);
            }
            // Frostner deals only blunt damage here, while the game's also deals frost and spirit
            // damage.
            Item("MaceSilver", Weapon("MaceSilver", "Frostner", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 75f, 6f, 4, "swing_axe"));
            Item("Club", Weapon("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 12f, 3f, 4, "swing_axe"));
            // The hammer here is a plain weapon with no damage; in the game it is the building
            // tool that holds the table of buildable pieces.
            Item("Hammer", Weapon("Hammer", "Hammer", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 0f, 0f, 1, "swing_hammer"));
            Item("SledgeIron", Weapon("SledgeIron", "Iron sledge", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, 35f, 6f, 4, "swing_sledge"));
            // The battleaxe here deals blunt damage under the Swords skill; the game's battleaxe
            // is an axe, dealing slash and chop damage under the Axes skill.
            Item("Battleaxe", Weapon("Battleaxe", "Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, 70f, 6f, 4, "battleaxe_attack"));
            // Dundr here costs stamina like the other weapons and no eitr, where the game's staff
            // draws eitr to cast.
            var staff = Weapon("StaffLightning", "Dundr", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, 0f, 0f, 4, "staff_lightning");
            staff.m_damages.m_lightning = 40f;
            Item("StaffLightning", staff);
            Item("HelmetRoot", Armor("HelmetRoot", "Root mask", ItemDrop.ItemData.ItemType.Helmet));
            Item("ArmorRootChest", Armor("ArmorRootChest", "Root harnesk", ItemDrop.ItemData.ItemType.Chest));
            Item("ArmorRootLegs", Armor("ArmorRootLegs", "Root leggings", ItemDrop.ItemData.ItemType.Legs));
            var fists = Weapon("PlayerUnarmed", "Fists", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 5f, 0f, 1, "punch");
            fists.m_useDurability = false;
            fists.m_attack.m_attackStamina = 4f;
            var unarmed = Item("PlayerUnarmed", fists);

            foreach (var station in s_stations) Station(station, "$piece_" + station.Replace("piece_", ""));
            Foundry();
            foreach (var (item, station, material, amount) in s_recipes)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item;
                recipe.m_item = Items.Find(i => i.name == item).GetComponent<ItemDrop>();
                recipe.m_craftingStation = Pieces.Find(p => p.name == station).GetComponent<CraftingStation>();
                // Each recipe here takes a single material, always wood; in the game most of these
                // items need other materials too, such as silver for Frostner.
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Items.Find(i => i.name == material).GetComponent<ItemDrop>(), m_amount = amount } };
                Recipes.Add(recipe);
            }

            // These creatures are plain Characters with a MonsterAI; the game's Greyling and Troll
            // are Humanoids with their own attack items and drops.
            Creature("Greyling", "$enemy_greyling", 20f, 4f, 6f, 1f);
            Creature("Troll", "$enemy_troll", 600f, 3f, 50f, 3f);

            StatusEffects.Add(Effect<StatusEffect>("Wet", "$se_wet_name"));
            StatusEffects.Add(Effect<StatusEffect>("Lightning", "$se_lightning_name"));
            var demister = Effect<SE_Demister>("Demister", "$se_demister_name");
            demister.m_ballPrefab = New("demister_ball");
            demister.m_ballPrefab.AddComponent<ParticleSystemForceField>();
            demister.m_ballPrefab.AddComponent<Demister>();
            StatusEffects.Add(demister);

            Player = PlayerPrefab(unarmed.GetComponent<ItemDrop>());
        }

        public static void Destroy()
        {
            if (s_container != null) Object.DestroyImmediate(s_container);
            s_container = null;
            Items.Clear(); Pieces.Clear(); Creatures.Clear(); StatusEffects.Clear(); Recipes.Clear();
            Player = null;
        }

        static GameObject New(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_container.transform, false);
            return go;
        }

        static ItemDrop.ItemData.SharedData Shared(string prefab, string name, ItemDrop.ItemData.ItemType type)
        {
            string token = "item_" + prefab.ToLowerInvariant();
            Localization.instance.AddWord(token, name);
            // The description token gets the display name as its text, not the game's item
            // description.
            Localization.instance.AddWord(token + "_description", name);
            return new ItemDrop.ItemData.SharedData
            {
                m_name = "$" + token,
                m_description = "$" + token + "_description",
                m_itemType = type,
                m_icons = new[] { s_icon },
                m_weight = 1f,
            };
        }

        static ItemDrop.ItemData.SharedData Weapon(string prefab, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
            float blunt, float bluntPerLevel, int maxQuality, string animation)
        {
            var shared = Shared(prefab, name, type);
            shared.m_skillType = skill;
            shared.m_damages.m_blunt = blunt;
            shared.m_damagesPerLevel.m_blunt = bluntPerLevel;
            shared.m_maxQuality = maxQuality;
            shared.m_useDurability = true;
            shared.m_maxDurability = 200f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_blockPower = 10f;
            shared.m_blockPowerPerLevel = 2f;
            shared.m_deflectionForce = 20f;
            shared.m_attack.m_attackAnimation = animation;
            shared.m_attack.m_attackStamina = 10f;
            shared.m_secondaryAttack.m_attackAnimation = animation + "_secondary";
            shared.m_secondaryAttack.m_attackStamina = 20f;
            shared.m_animationState = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                ? ItemDrop.ItemData.AnimationState.TwoHandedClub : ItemDrop.ItemData.AnimationState.OneHanded;
            return shared;
        }

        static ItemDrop.ItemData.SharedData Armor(string prefab, string name, ItemDrop.ItemData.ItemType type)
        {
            var shared = Shared(prefab, name, type);
            shared.m_armor = 20f;
            shared.m_armorPerLevel = 2f;
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_maxDurability = 800f;
            return shared;
        }

        /// <summary>An item prefab: its drop (network object, body, collider) with an "attach" model for the hand.</summary>
        static GameObject Item(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            var go = New(prefab);
            go.AddComponent<ZNetView>().m_persistent = true;
            var body = go.AddComponent<Rigidbody>();
            body.mass = 1f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = shared;
            drop.m_itemData.m_durability = shared.m_maxDurability;
            drop.m_itemData.m_dropPrefab = go;
            Model(go.transform, "attach");
            Items.Add(go);
            return go;
        }

        static void Model(Transform parent, string name)
        {
            var model = new GameObject(name);
            model.transform.SetParent(parent, false);
            model.AddComponent<MeshFilter>().sharedMesh = s_box;
            model.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        }

        /// <summary>The blank model: a box of the given size centred on its object.</summary>
        static Mesh Box(Vector3 size)
        {
            var mesh = new Mesh { name = "placeholder box" };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateNormals();
            return mesh;
        }

        static GameObject Piece(string prefab, string name)
        {
            var go = New(prefab);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            // Pieces get a name but no build requirements here; the game's stations and extensions
            // each list the materials they take to build.
            go.AddComponent<Piece>().m_name = name;
            go.AddComponent<WearNTear>();
            Model(go.transform, "visual");
            Pieces.Add(go);
            return go;
        }

        /// <summary>A crafting station and its extensions ("NAME_ext1".."NAME_ext10"), each raising its level by one.</summary>
        static void Station(string prefab, string name)
        {
            Localization.instance.AddWord(name.Substring(1), prefab);
            var station = Piece(prefab, name).AddComponent<CraftingStation>();
            station.m_name = name;
            // Every station here gets ten extensions named prefab + "_ext" + number; the game's
            // stations have fewer, and not the same count for each (the workbench has four).
            for (int i = 1; i <= 10; i++)
                Piece(prefab + "_ext" + i, name + "_ext" + i).AddComponent<StationExtension>().m_craftingStation = station;
        }

        /// <summary>The Frost Foundry: a cooking station with one slot, fuelled by liquid frost.</summary>
        static void Foundry()
        {
            var go = Piece("piece_FrostFoundry", "$piece_frostfoundry");
            Localization.instance.AddWord("piece_frostfoundry", "Frost Foundry");
            new GameObject("slot0").transform.SetParent(go.transform, false);
            var station = go.AddComponent<CookingStation>();
            station.m_name = "$piece_frostfoundry";
            station.m_fuelItem = Items.Find(i => i.name == "FrozenFuel").GetComponent<ItemDrop>();
            station.m_maxFuel = 10;
            station.m_secPerFuel = 10f;
        }

        /// <summary>A creature that fights the player: a character with a body, a collider and a monster's mind.</summary>
        static void Creature(string prefab, string name, float health, float speed, float damage, float size)
        {
            Localization.instance.AddWord(name.Substring(1), prefab);
            var go = New(prefab);
            // Characters stand on their own layer, which the world's sight and landing masks leave out.
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Rigidbody>();
            body.mass = 50f * size * size * size;
            body.freezeRotation = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f * size;
            capsule.height = 1.8f * size;
            capsule.center = new Vector3(0f, 0.9f * size, 0f);
            go.AddComponent<ZSyncAnimation>();
            var character = go.AddComponent<Character>();
            character.m_name = name;
            character.m_health = health;
            character.m_speed = speed;
            character.m_runSpeed = speed * 1.6f;
            var ai = go.AddComponent<MonsterAI>();
            ai.m_attackDamage = damage;
            ai.m_attackRange = 1.5f * size;
            Creatures.Add(go);
        }

        static T Effect<T>(string name, string token) where T : StatusEffect
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = token;
            return se;
        }

        /// <summary>The player: body, collider, controller, skills, a blank humanoid rig whose hands its equipment is shown on.</summary>
        static GameObject PlayerPrefab(ItemDrop unarmed)
        {
            var go = New("Player");
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Rigidbody>();
            body.mass = 70f;
            body.freezeRotation = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<Skills>();
            var equipment = go.AddComponent<VisEquipment>();
            Transform[] rig = Rig(go);
            equipment.m_rightHand = System.Array.Find(rig, bone => bone.name == "RightHand");
            equipment.m_leftHand = System.Array.Find(rig, bone => bone.name == "LeftHand");
            equipment.m_backMelee = Joint(go, "BackMelee", new Vector3(0f, 1.3f, -0.2f));
            equipment.m_backTwohandedMelee = Joint(go, "BackTwohandedMelee", new Vector3(0f, 1.4f, -0.2f));
            var player = go.AddComponent<Player>();
            player.m_name = "Player";
            player.m_unarmedWeapon = unarmed;
            go.AddComponent<PlayerController>();
            return go;
        }

        /// <summary>The bones the add-ons pose (name, parent, place in the parent), standing 1.8 m tall.</summary>
        static readonly (string bone, string parent, Vector3 at)[] s_bones =
        {
            ("Hips", null, new Vector3(0f, 1f, 0f)), ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)), ("Chest", "Spine", new Vector3(0f, 0.2f, 0f)),
            ("RightShoulder", "Chest", new Vector3(0.1f, 0.1f, 0f)), ("RightUpperArm", "RightShoulder", new Vector3(0.1f, 0f, 0f)),
            ("RightLowerArm", "RightUpperArm", new Vector3(0.05f, -0.15f, 0.05f)), ("RightHand", "RightLowerArm", new Vector3(0.05f, -0.05f, 0.15f)),
            ("RightMiddleProximal", "RightHand", new Vector3(0f, 0f, 0.08f)), ("LeftShoulder", "Chest", new Vector3(-0.1f, 0.1f, 0f)),
            ("LeftUpperArm", "LeftShoulder", new Vector3(-0.1f, 0f, 0f)), ("LeftLowerArm", "LeftUpperArm", new Vector3(-0.05f, -0.15f, 0.05f)),
            ("LeftHand", "LeftLowerArm", new Vector3(-0.05f, -0.05f, 0.15f)), ("RightUpperLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)),
            ("RightLowerLeg", "RightUpperLeg", new Vector3(0f, -0.45f, 0f)), ("RightFoot", "RightLowerLeg", new Vector3(0f, -0.45f, 0.05f)),
            ("LeftUpperLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)), ("LeftLowerLeg", "LeftUpperLeg", new Vector3(0f, -0.45f, 0f)),
            ("LeftFoot", "LeftLowerLeg", new Vector3(0f, -0.45f, 0.05f)),
        };

        /// <summary>The player's model: a "Visual" object with an animator over bare bones named as the animator finds them (no mesh).</summary>
        static Transform[] Rig(GameObject owner)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(owner.transform, false);
            visual.AddComponent<Animator>();
            var bones = new Transform[s_bones.Length];
            for (int i = 0; i < s_bones.Length; i++)
            {
                var parent = s_bones[i].parent == null ? visual.transform : System.Array.Find(bones, b => b != null && b.name == s_bones[i].parent);
                bones[i] = Joint(parent.gameObject, s_bones[i].bone, s_bones[i].at);
            }
            return bones;
        }

        static Transform Joint(GameObject owner, string name, Vector3 localPosition)
        {
            var joint = new GameObject(name).transform;
            joint.SetParent(owner.transform, false);
            joint.localPosition = localPosition;
            return joint;
        }
    }
}
