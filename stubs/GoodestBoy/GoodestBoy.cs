// Stand-in for another plug-in the code works with when present: GoodestBoy (a dog with its own fetching mind and a "wait" order).
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace GoodestBoy
{
    [BepInPlugin(Guid, "GoodestBoy", "0.3.7")]
    public class GoodestBoyPlugin : BaseUnityPlugin
    {
        public const string Guid = "odinplus.plugins.goodestboy";
    }
}

namespace GoodestBoy.Patches
{
    // The dog's own mind: it runs instead of the game's AI (which it keeps switched off), each physics step.
    public class FetchAI : MonoBehaviour
    {
        public MonsterAI m_ai;
        public Character m_character;
        // Seconds of fetching done.
        public float m_fetchTime;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            if (m_ai != null) m_ai.enabled = false;
        }

        private void FixedUpdate()
        {
            UpdateAI(Time.fixedDeltaTime);
        }

        // Fetching: it runs off ahead of itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAI(float dt)
        {
            if (m_character == null) return;
            m_fetchTime += dt;
            m_character.SetMoveDir(m_character.transform.forward);
            m_character.SetRun(true);
        }
    }

    // The dog's "wait" order.
    public class GoodestBoyWait : MonoBehaviour
    {
        public bool m_waiting;

        public bool IsWaiting() => m_waiting;

        public void ToggleWait() => m_waiting = !m_waiting;
    }
}
