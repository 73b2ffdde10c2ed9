// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using UnityEngine;

/// <summary>A ship (the add-ons only look for it above a collider).</summary>
public partial class Ship : MonoBehaviour
{
}
