// Stand-in for the game's classes (assembly_valheim), written from the add-ons' calls; not the game's code.
using UnityEngine;

/// <summary>One room of a dungeon (the entrance and the end cap are marked).</summary>
public partial class Room : MonoBehaviour
{
    public bool m_entrance;
    public bool m_endCap;
}

/// <summary>A doorway of a room.</summary>
public partial class RoomConnection : MonoBehaviour
{
}

/// <summary>
/// A dungeon interior high above the world: when it wakes it lays out its rooms in a row (an entrance,
/// rooms and corridors, an end cap), each a floor with a doorway toward the previous one; the floors meet at the doorways.
/// </summary>
public partial class DungeonGenerator : MonoBehaviour
{
    public const string HolePrefab = "DG_Hole";
    public const float InteriorHeight = 5000f;
    public const float RoomSpacing = 12f;

    public string[] m_rooms = { "hole_entrance", "hole_room1", "hole_corridor1", "hole_room2", "hole_corridor2", "hole_room3", "hole_endcap" };

    void Awake() => Generate();

    public void Generate()
    {
        if (GetComponentInChildren<Room>(true) != null) return;
        for (int i = 0; i < m_rooms.Length; i++)
        {
            var roomObject = new GameObject(m_rooms[i]);
            roomObject.transform.SetParent(transform, false);
            roomObject.transform.localPosition = new Vector3(i * RoomSpacing, 0f, 0f);
            Room room = roomObject.AddComponent<Room>();
            room.m_entrance = i == 0;
            room.m_endCap = i == m_rooms.Length - 1;
            var floor = new GameObject("floor");
            floor.transform.SetParent(roomObject.transform, false);
            BoxCollider box = floor.AddComponent<BoxCollider>();
            box.size = new Vector3(RoomSpacing, 1f, RoomSpacing - 2f);
            box.center = new Vector3(0f, -0.5f, 0f);
            var door = new GameObject("door");
            door.transform.SetParent(roomObject.transform, false);
            door.transform.localPosition = new Vector3(-RoomSpacing / 2f, 0f, 0f);
            door.AddComponent<RoomConnection>();
        }
    }

    /// <summary>Places a DG_Hole dungeon high above the player and moves the player into its entrance.</summary>
    public static string PlaceAbove(Player player)
    {
        if (player == null) return "No local player";
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(HolePrefab) : null;
        if (prefab == null) return "Missing object " + HolePrefab;
        Vector3 at = player.transform.position;
        var position = new Vector3(at.x, InteriorHeight, at.z);
        GameObject dungeon = Instantiate(prefab, position, Quaternion.identity);
        if (!dungeon.activeSelf) dungeon.SetActive(true);
        player.transform.position = position + Vector3.up * 0.1f;
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.zero;
        return "Placed " + HolePrefab + " at " + position + "; you stand in its entrance";
    }
}
