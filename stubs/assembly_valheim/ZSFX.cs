// Stands in for the game's ZSFX (a sound effect component holding its clips); written from the
// add-on's calls. It plays nothing.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}
