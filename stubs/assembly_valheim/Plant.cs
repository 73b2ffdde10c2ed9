// Stands in for the game's Plant (a growing sapling); written from the add-on's calls. The add-on
// only looks for the component to tell vegetation apart.
using UnityEngine;

public class Plant : MonoBehaviour
{
}
