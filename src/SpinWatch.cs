using UnityEngine;

namespace PackBeasts;

// Tells when someone has turned a full round on the spot: Round degrees of turning within Window seconds,
// without moving Room metres or more away from where the watch began.
internal sealed class SpinWatch
{
    internal const float Window = 6f;
    internal const float Round = 300f;
    internal const float Room = 1.5f;

    bool m_started;
    bool m_away;
    float m_start;
    float m_lastYaw;
    float m_turned;
    Vector3 m_from;

    internal bool Turned(float yaw, Vector3 pos, float now)
    {
        // The watch restarts on the first call and whenever Window runs out, so turning has to be
        // finished within one window.
        if (!m_started || now - m_start > Window)
        {
            m_started = true;
            m_away = false;
            m_start = now;
            m_from = pos;
            m_lastYaw = yaw;
            m_turned = 0f;
            // The first sample only sets the baseline, so it never reports a turn.
            return false;
        }
        // DeltaAngle takes the short way across 0/360, so a step from 350 to 10 counts as 20
        // degrees. Turning back and forth adds up too.
        m_turned += Mathf.Abs(Mathf.DeltaAngle(m_lastYaw, yaw));
        m_lastYaw = yaw;
        float dx = pos.x - m_from.x;
        float dz = pos.z - m_from.z;
        // Only horizontal distance counts. Once the player has been away, the rest of this window
        // can't report a turn.
        if (dx * dx + dz * dz >= Room * Room) m_away = true;
        return !m_away && m_turned >= Round;
    }
}
