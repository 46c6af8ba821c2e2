// Stand-in for Valheim's player and HUD; the host sets the player's state.
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
}

public interface IDoodadController { }

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_autoRun, m_attached, m_menuOpen;
    public Vector3 m_lookDir, m_moveDir;
    public IDoodadController m_doodadController;

    public bool IsAttached() => m_attached;
    public IDoodadController GetDoodadController() => m_doodadController;
    private bool TakeInput() => !m_menuOpen;

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (autoRun)
        {
            m_autoRun = !m_autoRun;
            if (m_autoRun) m_moveDir = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
        }
        if (!m_autoRun) m_moveDir = movedir;
        else if (attack | jump | dodge | crouch | attackHold | secondaryAttackHold) m_autoRun = false;
    }
}
