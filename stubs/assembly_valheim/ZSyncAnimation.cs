// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The character's animation parameters (triggers, bools, floats, ints, speed), set on its animator.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;

    void Awake() => m_animator = GetComponentInChildren<Animator>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }

    public void SetBool(string name, bool value) { if (m_animator != null) m_animator.SetBool(name, value); }

    public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }

    public void SetInt(string name, int value) { if (m_animator != null) m_animator.SetInteger(name, value); }

    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}
