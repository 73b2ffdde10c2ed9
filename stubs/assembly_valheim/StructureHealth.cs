// Stand-in helper for the game's structures (not a game class): the health shared by WearNTear,
// Destructible and the trees. Written from the add-ons' calls; not the game's code.
using UnityEngine;

namespace ValheimStandIn
{
    /// <summary>
    /// A hit goes to the object's owner; there, when the tool is strong enough, the object's health (kept in
    /// its network data) drops by the damage it takes, and at zero it is destroyed and leaves its remains.
    /// </summary>
    public abstract class StructureHealth : MonoBehaviour, IDestructible
    {
        ZNetView m_nview;
        float m_current;

        protected abstract float MaxHealth { get; }
        protected virtual int MinToolTier => 0;
        protected abstract float DamageFrom(HitData hit);
        protected virtual GameObject[] Remains() => new GameObject[0];

        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", (sender, hit) => { if (m_nview.IsOwner()) RPC_Damage(hit); });
        }

        public void Damage(HitData hit)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
            else if (m_nview == null) RPC_Damage(hit);
        }

        void RPC_Damage(HitData hit)
        {
            if (hit.m_toolTier < MinToolTier) return;
            bool networked = m_nview != null && m_nview.IsValid();
            float damage = Mathf.Max(0f, DamageFrom(hit));
            float health = (networked ? m_nview.GetZDO().GetFloat("health", MaxHealth) : m_current > 0f ? m_current : MaxHealth) - damage;
            m_current = health;
            // The floating damage number the player sees.
            if (damage > 0.1f) GameWorld.Show("damage", $"{(GetComponent<Piece>() is Piece piece ? piece.m_name : name)} -{damage:0.#} ({Mathf.Max(0f, health):0.#}/{MaxHealth:0.#})");
            if (networked) m_nview.GetZDO().Set("health", health);
            if (health <= 0f) DestroyWith(this, Remains());
        }

        /// <summary>Removes the object (through ZNetScene when networked) and puts the prefabs in its place.</summary>
        public static void DestroyWith(Component component, params GameObject[] remains)
        {
            Transform t = component.transform;
            foreach (GameObject prefab in remains)
                if (prefab != null)
                {
                    GameObject go = Instantiate(prefab, t.position, t.rotation);
                    if (!go.activeSelf) go.SetActive(true);
                }
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(component.gameObject);
            else Destroy(component.gameObject);
        }
    }
}
