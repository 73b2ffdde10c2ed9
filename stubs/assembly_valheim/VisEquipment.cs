// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The equipment shown on a character's body: the held items' models attached to the hand joints.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;

    string m_rightItem = "";
    string m_leftItem = "";
    int m_rightItemQuality = 1;
    int m_currentRightItemHash;
    int m_currentLeftItemHash;
    int m_currentRightBackItemHash;
    int m_currentLeftBackItemHash;
    GameObject m_rightItemInstance;
    GameObject m_leftItemInstance;
    GameObject m_rightBackItemInstance;
    GameObject m_leftBackItemInstance;

    public void SetRightItem(string name, int quality = 1) { m_rightItem = name ?? ""; m_rightItemQuality = quality; }

    public void SetLeftItem(string name) => m_leftItem = name ?? "";

    void LateUpdate() => CustomUpdate(Time.deltaTime, Time.time);

    /// <summary>Replaces the attached models whose item changed.</summary>
    public void CustomUpdate(float dt, float time)
    {
        // This stub only swaps the two hand models; the game's update also handles the armour,
        // helmet, back and other equipment slots.
        int right = string.IsNullOrEmpty(m_rightItem) ? 0 : m_rightItem.GetStableHashCode();
        if (right != m_currentRightItemHash || (right != 0 && m_rightItemInstance == null))
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_currentRightItemHash = right;
            m_rightItemInstance = right != 0 ? AttachItem(right, 0, m_rightHand, true, false, m_rightItemQuality) : null;
        }
        int left = string.IsNullOrEmpty(m_leftItem) ? 0 : m_leftItem.GetStableHashCode();
        if (left != m_currentLeftItemHash || (left != 0 && m_leftItemInstance == null))
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_leftItemInstance = left != 0 ? AttachItem(left, 0, m_leftHand, true, false, 1) : null;
        }
    }

    /// <summary>Puts a copy of the item prefab's "attach" model on the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        // This stub never reads variant, enableEquipEffects, backAttach or quality; the game uses
        // them for the model's style, its equip effects and mounting on the back.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        var model = prefab.transform.Find("attach");
        var instance = model != null ? Instantiate(model.gameObject, joint, false) : new GameObject(prefab.name);
        if (model == null) instance.transform.SetParent(joint, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        return instance;
    }
}
