/*
 * Runs the boss fight only on the peer that owns the boss's network object. Tick returns false
 * everywhere else, so only one copy decides movement and attacks. Each owned frame, Tick refreshes
 * the target. It then either advances the running move through UpdateMove (timed hits, combos,
 * recovery) or picks a new one with Choose and starts it through Begin or BeginRaw. Incoming
 * damage goes through OnIncoming and builds poise towards a stagger. OnZeroHealth turns the first
 * death into a revive that spawns the second-phase prefab, and the second into a delayed real
 * death. Every effect and sound is broadcast over the WardenFx RPC, so all clients play it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Einherjar.Bosses.Gates;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Einherjar.Bosses
{
    // The warden's authority. Movement past what the vanilla body can ask for — obstacle-aware
    // pathing around arena props, tighter circling, charges and dashes with timed strikes —
    // plus the two phase rosters and the finisher.
    public class WardenBrain : MonoBehaviour
    {
        /// <summary>
        /// The clip tables below count frames at this rate, so frame n of a move is reached n/30
        /// seconds after it starts at normal speed.
        /// </summary>
        const float Fps = 30f;

        /// <summary>
        /// Holds every MonsterAI that currently has a brain attached. Entries are added in Awake
        /// and removed in OnDestroy, so membership follows the component's lifetime. The set is
        /// static, so it is shared by every warden in the scene.
        /// </summary>
        internal static readonly HashSet<MonsterAI> Driven = new HashSet<MonsterAI>();

        Humanoid m_ch;
        ZNetView m_nv;
        MonsterAI m_ai;
        ZSyncAnimation m_zanim;

        bool m_init;

        Player m_target;
        float m_retargetAt, m_scanAt;
        /// <summary>
        /// Damage dealt so far by each player, keyed by network id. UpdateTarget ranks players by
        /// it and halves every entry on each retarget, so old damage fades: 40 becomes 20, then 10.
        /// </summary>
        readonly Dictionary<ZDOID, float> m_threat = new Dictionary<ZDOID, float>();

        /// <summary>
        /// The Time.time at which each move may be picked again. It is written whenever a move
        /// begins, whether chosen directly or chained.
        /// </summary>
        readonly Dictionary<string, float> m_cooldown = new Dictionary<string, float>();
        string m_move;
        Clip m_clip;
        /// <summary>
        /// m_t is the seconds elapsed in the current move and grows by dt times m_speed, so
        /// lowering m_speed slows the animation and the hit timeline together. m_leapDist is reused
        /// as the distance to cover for both leap and thrust. m_holdUntil ends a slowdown, and
        /// m_readyAt ends the recovery after a move.
        /// </summary>
        float m_t, m_leapDist = 8, m_speed = 1, m_holdUntil, m_readyAt;
        int m_hitIdx;
        /// <summary>
        /// The last move begun and how many times it has run in a row. Choose drops m_last from its
        /// pool whenever another option remains.
        /// </summary>
        string m_last;
        int m_repeat;
        /// <summary>
        /// m_behind and m_hug are the seconds the target has stayed behind the boss or very close
        /// to it. Each drops back to zero on the first frame its condition fails. m_runeAt is when
        /// the next second-phase rune circle becomes due.
        /// </summary>
        float m_behind, m_hug, m_runeAt;
        /// <summary>
        /// The extra leaps still to chain after the current one. Begin only sets it above zero in
        /// the second phase.
        /// </summary>
        int m_leapsLeft;

        /// <summary>
        /// Poise builds inside an 8-second window that opens at m_poiseStart. Reaching the
        /// threshold staggers the boss, blocks further poise for 12 seconds and opens a riposte
        /// window that lasts as long as the stagger clip.
        /// </summary>
        float m_poise, m_poiseStart, m_poiseImmuneUntil, m_riposteUntil;
        bool m_roared, m_reviving, m_dying, m_deathReady;
        /// <summary>
        /// The player caught on the grab's first hit; the second hit can only damage this player.
        /// </summary>
        Player m_caught;
        float m_rockAt;
        Transform m_maul, m_chest, m_head;
        bool m_delayRolled;
        /// <summary>
        /// After a light move, the boss may strafe around the target until m_circleUntil, turning
        /// in direction m_circleDir (+1 or -1). m_sigAt and m_hazardAt are when the first-phase
        /// signature leap and the second-phase floor eruption next become due.
        /// </summary>
        float m_circleUntil, m_circleDir = 1, m_sigAt, m_hazardAt;
        /// <summary>
        /// Ends together with the recovery after a heavy move. Until then, incoming hits build
        /// poise 1.5 times faster.
        /// </summary>
        float m_punishUntil;
        /// <summary>
        /// True once any strike of the current move has hit a player. A heavy move that never
        /// connects gets a longer recovery.
        /// </summary>
        bool m_moveStruck;
        public bool m_risen;
        bool m_closing;
        /// <summary>
        /// m_stuck is the seconds spent barely moving while inside Go. m_pathUntil is the time
        /// until which Go must use MonsterAI pathing instead of steering straight.
        /// </summary>
        float m_stuck, m_pathUntil;
        float m_smashAt;
        /// <summary>
        /// Built on the first call to Go and kept for every instance after that.
        /// </summary>
        static int s_wallMask;

        readonly Dictionary<string, int> m_used = new Dictionary<string, int>();
        /// <summary>
        /// Yaw from the previous frame, smoothed turn rate in degrees per second, seconds spent
        /// standing still, and the earliest time for the next idle fidget.
        /// </summary>
        float m_lastYaw, m_turnRate, m_still, m_fidgetAt;
        float m_flinchAt;
        bool m_struck;
        /// <summary>
        /// The turn speed saved while reap forces a fast spin. A value of -1 means nothing is
        /// saved.
        /// </summary>
        float m_spinTurn = -1;

        // Heavy moves: a longer recovery afterwards, and a punish window that builds poise faster.
        static readonly HashSet<string> BigMoves = new HashSet<string>
            { "slam", "leap", "stomp", "runecircle", "coreburst", "breath", "grab", "sweep3", "thrust", "reap" };
        /// <summary>
        /// Moves that play a whoosh sound ahead of their hits.
        /// </summary>
        static readonly HashSet<string> MaulMoves = new HashSet<string>
            { "slam", "sweep1", "sweep2", "sweep3", "hipcheck", "leap", "grab", "thrust", "reap" };
        // The maul swings whoosh ahead of each hit; a leap whooshes once.
        int m_whooshIdx;

        /// <summary>
        /// Camera shake strength for each effect name. RPC_Fx applies it only when the spawned
        /// prefab has no CamShaker of its own, so the shake never plays twice.
        /// </summary>
        static readonly Dictionary<string, float> s_shake =
            new Dictionary<string, float>
            {
                ["fx_goblinbrute_groundslam"] = 1.2f, ["fx_eikthyr_stomp"] = 0.9f,
                ["fx_goblinking_meteor_hit"] = 1.0f,
                ["fx_eikthyr_forwardshockwave"] = 0.7f, ["fx_shockwave"] = 0.7f,
                ["fx_goblinking_nova"] = 0.8f, ["warden_soulburst"] = 1.0f,
                ["wfx_soul_burst"] = 1.0f,
                ["wfx_soul_pillar"] = 0.45f, ["wfx_soul_roar"] = 0.6f, ["wfx_dust_ring"] = 0.5f
            };

        /// <summary>
        /// Effect names already reported as missing. Each missing name is logged once per session,
        /// and the list of candidate names is logged only for the first one.
        /// </summary>
        static readonly HashSet<string> s_missingFx = new HashSet<string>();

        // Vanilla stand-ins for effects that aren't present in the running build.
        static readonly Dictionary<string, string> s_fallbackFx = new Dictionary<string, string>
        {
            ["fx_goblinking_taunt"]     = "vfx_ghost_spawn",
            ["fx_goblinking_groundpunch"] = "fx_goblinbrute_groundslam",
            ["fx_charred_chestglow"]    = "vfx_ghost_hit",
            ["fx_shockwave"]            = "fx_DvergerMage_Nova_ring",
            ["fx_dragon_coldbreath"]    = "vfx_ghost_death",
            ["fx_goblinking_nova"]      = "fx_DvergerMage_Nova_ring",
        };

        /// <summary>
        /// One move's timing in 30 fps frames. Hits lists the frames at which Hit runs and must be
        /// ascending, because UpdateMove walks it in order. Chain is the frame from which a combo
        /// may be tried, with -1 meaning never. Stop is the frame where the move ends and recovery
        /// begins.
        /// </summary>
        sealed class Clip { public int Len, Stop, Chain = -1; public int[] Hits = new int[0]; }

        /// <summary>
        /// The first-phase roster. For example, slam strikes at frame 43 (about 1.43 s) and hands
        /// back control at frame 70 (about 2.33 s).
        /// </summary>
        static readonly Dictionary<string, Clip> P1 = new Dictionary<string, Clip>
        {
            ["slam"] = new Clip { Len = 78, Hits = new[] { 43 }, Stop = 70 },
            ["sweep1"] = new Clip { Len = 40, Hits = new[] { 20 }, Chain = 27, Stop = 36 },
            ["sweep2"] = new Clip { Len = 40, Hits = new[] { 20 }, Chain = 27, Stop = 36 },
            ["sweep3"] = new Clip { Len = 46, Hits = new[] { 22 }, Stop = 42 },
            ["hipcheck"] = new Clip { Len = 48, Hits = new[] { 24 }, Stop = 40 },
            ["leap"] = new Clip { Len = 84, Hits = new[] { 50 }, Stop = 76 },
            ["stomp"] = new Clip { Len = 54, Hits = new[] { 32 }, Chain = 42, Stop = 48 },
            ["roar"] = new Clip { Len = 66, Hits = new[] { 24 }, Stop = 60 },
            ["thrust"] = new Clip { Len = 56, Hits = new[] { 30 }, Stop = 50 },
            ["stagger"] = new Clip { Len = 70, Stop = 66 },
            ["emerge"] = new Clip { Len = 104, Hits = new[] { 84 }, Stop = 100 },
            ["flinch"] = new Clip { Len = 20, Stop = 16 },
        };

        /// <summary>
        /// The second-phase roster: shorter sweeps, a five-tick breath with hits 6 frames (0.2 s)
        /// apart, a two-hit grab and a four-hit reap.
        /// </summary>
        static readonly Dictionary<string, Clip> P2 = new Dictionary<string, Clip>
        {
            ["rise"] = new Clip { Len = 130, Hits = new[] { 68, 100 }, Stop = 126 },
            ["sweep1"] = new Clip { Len = 30, Hits = new[] { 14 }, Chain = 19, Stop = 26 },
            ["sweep2"] = new Clip { Len = 30, Hits = new[] { 14 }, Chain = 19, Stop = 26 },
            ["sweep3"] = new Clip { Len = 40, Hits = new[] { 16 }, Chain = 28, Stop = 36 },
            ["breath"] = new Clip { Len = 80, Hits = new[] { 30, 36, 42, 48, 54 }, Stop = 72 },
            ["leap"] = new Clip { Len = 64, Hits = new[] { 37 }, Chain = 44, Stop = 58 },
            ["runecircle"] = new Clip { Len = 60, Hits = new[] { 30 }, Stop = 54 },
            ["grab"] = new Clip { Len = 84, Hits = new[] { 24, 54 }, Stop = 78 },
            ["coreburst"] = new Clip { Len = 56, Hits = new[] { 30 }, Stop = 50 },
            ["reap"] = new Clip { Len = 64, Hits = new[] { 22, 30, 38, 46 }, Stop = 58 },
            ["stagger"] = new Clip { Len = 60, Stop = 56 },
            ["flinch"] = new Clip { Len = 20, Stop = 16 },
        };

        /// <summary>
        /// BeginRaw indexes this table directly, so a move can only start if it is listed for the
        /// current phase. Roar and hipcheck, for instance, exist only in P1.
        /// </summary>
        Dictionary<string, Clip> Clips => m_risen ? P2 : P1;
        public bool Invulnerable => m_reviving || m_dying || m_move == "rise";
        /// <summary>
        /// Becomes true only at the end of Die, just before health is set to zero. From then on
        /// OnZeroHealth lets the death go through.
        /// </summary>
        internal bool DeathReady => m_deathReady;

        /// <summary>
        /// Bones are looked up by name among all children, inactive ones included. Any of them may
        /// be missing, and every use falls back to a position measured from the body.
        /// </summary>
        void Awake()
        {
            m_ch = GetComponent<Humanoid>();
            m_nv = GetComponent<ZNetView>();
            m_ai = GetComponent<MonsterAI>();
            m_zanim = GetComponent<ZSyncAnimation>();
            var tfs = GetComponentsInChildren<Transform>(true);
            m_maul = tfs.FirstOrDefault(t => t.name == "MaulHead");
            m_chest = tfs.FirstOrDefault(t => t.name == "chest");
            m_head = tfs.FirstOrDefault(t => t.name == "head");
            if (m_ai != null) Driven.Add(m_ai);
            // The effect and parry RPCs are registered only when a ZDO exists. Without one,
            // neither kind of message can reach this instance.
            if (m_nv != null && m_nv.GetZDO() != null)
            {
                m_nv.Register<string, Vector3, Quaternion>("WardenFx", RPC_Fx);
                m_nv.Register("WardenParried", RPC_Parried);
            }
        }

        void OnDestroy()
        {
            if (m_ai != null) Driven.Remove(m_ai);
        }

        // True if we own the fight and should run the move brain this frame.
        internal bool Tick(float dt)
        {
            if (m_nv == null || !m_nv.IsValid() || !m_nv.IsOwner()) return false;
            // Init runs on the first frame this peer owns the boss. A new owner re-rolls the
            // attack timers, but skips health scaling because the ZDO flag is already set.
            if (!m_init) Init();

            // During stagger, rise, emerge, revive and death, WardenMotion gets no target and
            // false. It also gets false during a leap.
            bool scripted = m_move == "stagger" || m_move == "rise" || m_move == "emerge";
            WardenMotion.SetState(m_nv, m_reviving || m_dying || scripted ? null : m_target,
                !(m_reviving || m_dying || scripted) && m_move != "leap");

            // While reviving or dying, the Revive and Die coroutines drive everything, and the
            // brain only keeps the body from moving.
            if (m_reviving || m_dying)
            {
                m_ai.StopMoving();
                return true;
            }

            UpdateLoco(dt);
            UpdateTarget();
            // The second-phase floor eruption runs every 16–22 s, even in the middle of a move,
            // because it comes before the move check. Each living player within 30 m gets a ring
            // at a random point 3–6 m away. Pillars strikes those points 1.2 s later for 25 spirit
            // damage.
            if (m_risen && m_target != null && !m_reviving && !m_dying && m_move != "rise"
                && Time.time > m_hazardAt)
            {
                m_hazardAt = Time.time + Random.Range(16f, 22f);
                var spots = Player.GetAllPlayers().Where(p => !p.IsDead()
                    && Vector3.Distance(p.transform.position, transform.position) < 30f)
                    .Select(p => p.transform.position + Quaternion.Euler(0, Random.Range(0, 360f), 0)
                        * Vector3.forward * Random.Range(3f, 6f)).ToList();
                foreach (var sp in spots) Fx("wfx_soul_ring", sp);
                StartCoroutine(Pillars(spots, Dmg(0, 25)));
                Log("floor eruption", $" x{spots.Count}");
            }
            if (m_move != null) { UpdateMove(dt); return true; }
            if (m_target == null) { m_ai.StopMoving(); return true; }

            Vector3 to = Flat(m_target.transform.position - transform.position);
            float d = to.magnitude;
            float ang = Vector3.Angle(transform.forward, to);
            // An angle over 110° within 6 m counts as behind. These two timers raise the weights
            // of hipcheck, stomp, coreburst and reap in Choose, and they also cancel circling.
            m_behind = ang > 110f && d < 6 ? m_behind + dt : 0;
            m_hug = d < 3.5f ? m_hug + dt : 0;

            // The first-phase roar fires once, on the first free frame below half health. It is
            // checked before recovery and circling, so it cuts in ahead of both.
            if (!m_risen && !m_roared && Pct() < 0.5f)
            {
                m_roared = true;
                Begin("roar");
                return true;
            }

            // During recovery the boss keeps facing the target and only closes in when it is far.
            // Closing starts above 6.5 m and goes on until 5 m; the gap between the two stops it
            // from toggling every frame.
            if (Time.time < m_readyAt)
            {
                Face();
                m_closing = m_closing ? d > 5f : d > 6.5f;
                if (m_closing) Go(dt, m_target.transform.position, 4.5f, false);
                else m_ai.StopMoving();
                return true;
            }

            // Circling needs the target within 12 m, not drinking, not behind for a second and not
            // hugging for 2 s. The strafe point rotates the target-to-boss direction by 40° and
            // sits clamp(d, 5.5, 8) m from the target. At d = 10 it lies 8 m out, and it is
            // recomputed every frame, so the boss keeps sliding around.
            if (Time.time < m_circleUntil && d < 12 && !Drinking(m_target)
                && m_behind < 1 && m_hug < 2)
            {
                Vector3 fromCenter = Flat(transform.position - m_target.transform.position).normalized;
                Vector3 strafe = m_target.transform.position
                    + Quaternion.Euler(0, m_circleDir * 40, 0) * fromCenter
                    * Mathf.Clamp(d, 5.5f, 8f);
                Go(dt, strafe, 0.5f, false);
                return true;
            }

            // Choose returns null when every move is on cooldown or out of range. The boss then
            // just closes in.
            string pick = Choose(d, ang);
            if (pick != null) { Begin(pick); return true; }

            // The boss approaches above 4.8 m and stops below 3.8 m. It runs when farther than 8
            // m, or 6 m in the second phase.
            m_closing = m_closing ? d > 3.8f : d > 4.8f;
            if (m_closing) Go(dt, m_target.transform.position, 3.5f,
                d > (m_risen ? 6f : 8f));
            else { m_ai.StopMoving(); Face(); }
            return true;
        }

        // A body turn that's ended needs handing back, or its ceiling outlives the turn.
        void EndSpin()
        {
            // Returns at once when nothing is saved, so extra calls change nothing.
            if (m_spinTurn < 0) return;
            m_ch.m_turnSpeed = m_spinTurn;
            m_spinTurn = -1;
        }

        /// <summary>
        /// Moves towards at and stops within stopAt. It steers straight with MoveTowards while the
        /// way looks clear, and otherwise, or for 2 s after getting stuck, hands pathing to
        /// MonsterAI.MoveTo.
        /// </summary>
        void Go(float dt, Vector3 at, float stopAt, bool run)
        {
            if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("Default", "static_solid", "piece");
            Vector3 to = Flat(at - transform.position);
            // Reaching the stop distance also clears the stuck timer, so a later approach starts
            // fresh.
            if (to.magnitude <= stopAt) { m_ai.StopMoving(); m_stuck = 0; return; }
            Vector3 dir = to.normalized;
            Vector3 c = transform.position;
            // A 1 m radius capsule, spanning 1.6 to 3.2 m above the feet, is cast at most 10 m
            // ahead.
            float reach = Mathf.Min(to.magnitude, 10f);
            // The way counts as clear when nothing but the arena's own props stands in it.
            bool clear = !Physics.CapsuleCastAll(c + Vector3.up * 1.6f, c + Vector3.up * 3.2f, 1f, dir,
                reach, s_wallMask, QueryTriggerInteraction.Ignore).Any(h => !ArenaProps.IsOurs(h.collider));
            // Breaks the arena props met along the way.
            if (Time.time > m_smashAt)
            {
                // Props are smashed at most four times a second, in a 1.7 m radius centred 1.4 m
                // ahead of the body and 1 m up.
                m_smashAt = Time.time + 0.25f;
                ArenaProps.Smash(c + dir * 1.4f + Vector3.up, 1.7f, m_ch);
            }
            float spd = m_ch.GetVelocity().magnitude;
            // A speed below 0.4 for more than half a second switches to MoveTo pathing for 2 s,
            // even when the cast found the way clear.
            m_stuck = spd < 0.4f ? m_stuck + dt : 0f;
            if (m_stuck > 0.5f) { m_pathUntil = Time.time + 2f; m_stuck = 0; }
            if (clear && Time.time >= m_pathUntil) m_ai.MoveTowards(dir, run);
            else m_ai.MoveTo(dt, at, stopAt, run);
        }

        /// <summary>
        /// Feeds the animator with forward speed and a banking value. The turn rate comes from
        /// DeltaAngle, so a change from 359° to 1° counts as +2°, and it is smoothed with factor
        /// dt·8. For example, with turn speed 100 and rate 46, side = (46−6)/80 = 0.5; at forward
        /// speed 1.5 of a gallop of 3, banking = 0.5·0.5 = 0.25. Banking is zero during a move.
        /// </summary>
        void UpdateLoco(float dt)
        {
            // Guards the division by dt when the rate is computed.
            if (dt <= 0) return;
            float yaw = transform.eulerAngles.y;
            float rate = Mathf.DeltaAngle(m_lastYaw, yaw) / dt;
            m_lastYaw = yaw;
            m_turnRate = Mathf.Lerp(m_turnRate, rate, Mathf.Clamp01(dt * 8f));
            float fwd = Mathf.Max(0f, Vector3.Dot(m_ch.GetVelocity(), transform.forward));
            float gallop = m_risen ? 6f : 3f;
            float side = Mathf.Clamp01((Mathf.Abs(m_turnRate) - 6f) / (m_ch.m_turnSpeed * 0.8f));
            float banking = m_move == null ? Mathf.Sign(m_turnRate) * side * (1f - Mathf.Clamp01(fwd / gallop)) : 0f;
            m_zanim.SetFloat("warden_loco", fwd);
            m_zanim.SetFloat("warden_turn", banking);
            m_still = m_move == null && fwd < 0.2f && Mathf.Abs(banking) < 0.1f ? m_still + dt : 0f;
            // After 4 s standing still, the boss plays an idle fidget, then waits at least 12–22 s
            // before the next one.
            if (m_still > 4f && Time.time > m_fidgetAt) { m_fidgetAt = Time.time + Random.Range(12f, 22f); m_still = 0; m_zanim.SetTrigger("idle2"); }
        }

        /// <summary>
        /// Scales health only once per network object, using the ZDO flag: 40% more for each extra
        /// player within 60 m, with at least one player counted. Three players turn 2000 HP into
        /// 2000·1.8 = 3600. The intro then starts through BeginRaw, so it sets no animator trigger,
        /// cooldown or log entry.
        /// </summary>
        void Init()
        {
            m_init = true;
            var zdo = m_nv.GetZDO();
            if (!zdo.GetBool("warden_scaled"))
            {
                int n = System.Math.Max(1, Player.GetAllPlayers().Count(p => Vector3.Distance(p.transform.position, transform.position) < 60f));
                float hp = m_ch.m_health * (1f + WardenTuning.PlayerHealthScale * (n - 1));
                m_ch.SetMaxHealth(hp); m_ch.SetHealth(hp);
                zdo.Set("warden_scaled", true);
                if (m_risen) BeginRaw("rise"); else BeginRaw("emerge");
            }
            m_runeAt = Time.time + Random.Range(14f, 20f);
            m_sigAt = Time.time + Random.Range(12f, 18f);
            m_hazardAt = Time.time + Random.Range(10f, 14f);
        }

        /// <summary>
        /// Rescans every 0.5 s for living players within 40 m. The boss retargets when the target
        /// is lost or after 6–10 s, picking the highest threat first and the nearest on a tie.
        /// </summary>
        void UpdateTarget()
        {
            if (Time.time < m_scanAt) return;
            m_scanAt = Time.time + 0.5f;
            var players = Player.GetAllPlayers().Where(p => p != null && !p.IsDead()
                && Vector3.Distance(p.transform.position, transform.position) < WardenTuning.AggroRange).ToList();
            // With nobody in range, the target is cleared and the AI stands down; Tick then keeps
            // the boss still.
            if (players.Count == 0) { m_target = null; m_ai.SetAlerted(false); return; }
            m_ai.SetAlerted(true);
            if (m_target == null || !players.Contains(m_target) || Time.time > m_retargetAt)
            {
                m_target = players.OrderByDescending(p => m_threat.TryGetValue(p.GetZDOID(), out float v) ? v : 0f)
                    .ThenBy(p => Vector3.Distance(p.transform.position, transform.position)).First();
                m_retargetAt = Time.time + Random.Range(6f, 10f);
                // Halving every threat entry on each retarget lets recent damage outweigh older
                // damage.
                foreach (var k in m_threat.Keys.ToList()) m_threat[k] *= 0.5f;
            }
        }

        void Face() { if (m_target != null) m_ai.LookTowards(Flat(m_target.transform.position - transform.position).normalized); }

        /// <summary>
        /// Requires m_target to be set, which Tick ensures. Signature moves are checked first and
        /// skip the cooldown and repeat filters. The second-phase rune interval is divided by the
        /// square root of the players nearby: with four players, 20–30 s becomes 10–15 s.
        /// </summary>
        string Choose(float d, float ang)
        {
            bool front = ang < 30f;
            bool draining = Drinking(m_target);
            bool guard = m_target.IsBlocking();

            if (!m_risen && Time.time > m_sigAt && d > 6 && d < 25 && ang < 60)
            { m_sigAt = Time.time + Random.Range(22f, 28f); return "leap"; }
            if (m_risen && Time.time > m_runeAt)
            {
                m_runeAt = Time.time + Random.Range(20f, 30f) / Mathf.Max(1f, Mathf.Sqrt(PlayersNear()));
                return "runecircle";
            }

            var pool = new List<(string, float)>();
            if (!m_risen)
            {
                if (m_behind > 1.5f) pool.Add(("hipcheck", 10));
                if (m_hug > 3) pool.Add(("stomp", 12));
                else if (d < 4) pool.Add(("stomp", 2));
                // && binds tighter than ||, so leap is offered at 10–25 m, or when the target is
                // drinking within 12 m. The drinking case weighs 20 instead of 5.
                if (d > 10 && d < 25 || draining && d < 12) pool.Add(("leap", draining ? 20 : 5));
                if (front && d > 2.5f && d < 6.5f) pool.Add(("slam", guard ? 8 : 3));
                if (front && d > 1.5f && d < 5.5f) pool.Add(("sweep1", 4));
                if (ang < 40 && d > 5 && d < 9.5f) pool.Add(("thrust", 6));
            }
            else
            {
                if (m_hug > 3) pool.Add(("coreburst", 12));
                if (d > 10 || draining && d < 14) pool.Add(("leap", draining ? 20 : 6));
                if (front && d < 3.5f) pool.Add(("grab", guard ? 8 : 2));
                if (front && d > 4 && d < 10) pool.Add(("breath", 4));
                if (front && d > 1.5f && d < 6) pool.Add(("sweep1", 5));
                int near = Player.GetAllPlayers().Count(p => !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < 6.5f);
                // Reap weighs 2, or 9 if the target has stayed behind for 1.5 s, plus 6 when two
                // or more living players (the target included) stand within 6.5 m. Behind with two
                // near gives 15.
                if (d < 6.5f) pool.Add(("reap", (m_behind > 1.5f ? 9 : 2) + (near >= 2 ? 6 : 0)));
            }

            pool.RemoveAll(x => m_cooldown.TryGetValue(x.Item1, out float t) && Time.time < t);
            // The last move is dropped only when something else remains, so a lone option can
            // repeat.
            if (pool.Count > 1) pool.RemoveAll(x => x.Item1 == m_last);
            if (pool.Count == 0) return null;
            // Weighted pick: with slam 3, sweep1 4 and thrust 6 the sum is 13. A roll of 5.2 goes
            // to 2.2 after slam and −1.8 after sweep1, so sweep1 is chosen. The final return
            // covers rounding that leaves the roll just above zero.
            float roll = Random.value * pool.Sum(x => x.Item2);
            foreach (var x in pool) { roll -= x.Item2; if (roll <= 0) return x.Item1; }
            return pool[pool.Count - 1].Item1;
        }

        /// <summary>
        /// Cooldown in seconds. Moves not listed, such as roar, runecircle, sweep2 and sweep3, get
        /// zero.
        /// </summary>
        static float Cooldown(string move, bool risen)
        {
            return move switch
            {
                "slam" => 5, "sweep1" => 3, "hipcheck" => 5, "leap" => risen ? 10 : 12, "stomp" => 18,
                "coreburst" => 20, "breath" => 10, "grab" => 8, "thrust" => 7, "reap" => 12,
                _ => 0
            };
        }

        void Begin(string move)
        {
            m_zanim.SetTrigger(move);
            BeginRaw(move);
            Log(move, "");
            m_cooldown[move] = Time.time + Cooldown(move, m_risen);
            // Begin counts a run of the same move; chained moves set m_last without touching this
            // count.
            m_repeat = move == m_last ? m_repeat + 1 : 1;
            m_last = move;
            // The integer Random.Range excludes its upper bound, so a second-phase leap gets 0 or
            // 1 follow-up leaps.
            if (move == "leap") m_leapsLeft = m_risen ? Random.Range(0, 2) : 0;
        }

        // Starts a move without firing its animator trigger.
        void BeginRaw(string move)
        {
            EndSpin();
            m_move = move; m_clip = Clips[move]; m_t = 0; m_hitIdx = 0; m_caught = null; m_delayRolled = false; m_whooshIdx = 0;
            m_moveStruck = false;
            if (move == "stagger" || move == "flinch") Snd("hurt");
            else if (move == "rise") Fx("warden_rise", transform.position);
            else if (move == "emerge") { Fx("warden_rise", transform.position); Fx("warden_gather", transform.position + Vector3.up); Fx("fx_goblinbrute_groundslam", Ground(transform.position)); Fx("wfx_dust_ring", Ground(transform.position)); StartCoroutine(EmergeDust()); }
            else if (move != "roar" && Random.value < 0.7f) Snd("grunt");
            if (m_speed != 1) { m_speed = 1; m_zanim.SetSpeed(1); }
            m_ai.StopMoving();
        }

        void UpdateMove(float dt)
        {
            // f is the current frame of the move, read before this frame's time is added.
            float f = m_t * Fps;
            // A one-time delayed swing, rolled at frame 30 of slam or frame 12 of a first-phase
            // sweep3. With a 30% chance, or 45% below half health, the move slows to 0.15 speed
            // for 0.45–0.75 s. At that speed, 0.6 s advances only 0.09 s of the move (about 2.7
            // frames), so the blow lands late.
            if (!m_delayRolled && (m_move == "slam" || (m_move == "sweep3" && !m_risen)) && f >= (m_move == "slam" ? 30 : 12))
            { m_delayRolled = true; if (Random.value < (Pct() < 0.5f ? 0.45f : 0.3f)) { m_speed = 0.15f; m_zanim.SetSpeed(m_speed); m_holdUntil = Time.time + Random.Range(0.45f, 0.75f); } }
            if (!m_delayRolled && m_risen && m_move == "leap" && f >= 9) { m_delayRolled = true; if (Random.value < (Pct() < 0.5f ? 0.45f : 0.35f)) { m_speed = 0.15f; m_zanim.SetSpeed(m_speed); m_holdUntil = Time.time + Random.Range(0.4f, 0.7f); } }
            // The same restore ends both the delayed swing and a hit-stop, since both set
            // m_holdUntil.
            if (m_speed != 1 && Time.time >= m_holdUntil) { m_speed = 1; m_zanim.SetSpeed(1); }
            m_t += dt * m_speed;
            // Planted by default: a telegraph that drifts with inertia reads as the thing moving you.
            m_ai.StopMoving();
            float f2 = m_t * Fps;
            int firstHit = m_clip.Hits.Length > 0 ? m_clip.Hits[0] : 0;
            // The boss stops tracking 10 frames (7 in the second phase) before the first hit, so
            // the strike can be sidestepped. A move without hits gets a negative limit and never
            // turns. Slam, for example, tracks until frame 33.
            float faceUntil = firstHit - (m_risen ? 7f : 10f);
            if (m_move == "leap") faceUntil = m_risen ? 22f : 30f;
            if (m_target != null && f2 < faceUntil && m_move != "stagger" && m_move != "rise") Face();

            if (m_move == "leap")
            {
                // Before takeoff (frame 20, or 14 in the second phase), the leap length is set to
                // the target distance minus 3, clamped to 4–22 m. Between takeoff and the landing
                // hit, root motion covers it evenly. In the first phase that span is 50−20 = 30
                // frames, or 1 s, so a 12 m leap moves at 12 m/s.
                float from = m_risen ? 14f : 20f, to = firstHit;
                if (f2 < from && m_target != null) m_leapDist = Mathf.Clamp(Vector3.Distance(m_target.transform.position, transform.position) - 3f, 4f, 22f);
                if (f2 >= from && f2 < to) m_ch.AddRootMotion(transform.forward * (m_leapDist / ((to - from) / Fps) * dt));
            }
            else if (m_move == "grab" && f2 < 24)
                m_ch.AddRootMotion(transform.forward * (1.25f * dt));
            else if (m_move == "thrust")
            {
                // The thrust lunge covers the distance minus 5.5, clamped to 0.5–3.5 m, over
                // frames 24–30 (0.2 s). A target 8 m away gives 2.5 m at 12.5 m/s.
                if (f2 < 24 && m_target != null) m_leapDist = Mathf.Clamp(Vector3.Distance(m_target.transform.position, transform.position) - 5.5f, 0.5f, 3.5f);
                if (f2 >= 24 && f2 < 30) m_ch.AddRootMotion(transform.forward * (m_leapDist / 0.2f * dt));
            }
            else if (m_move == "reap")
            {
                // From frame 18 to 48 the turn speed is raised to 360 and the look direction is
                // set 90° to the left every frame, so the body spins continuously. EndSpin
                // restores the saved speed afterwards.
                bool spin = f2 >= 18 && f2 < 48;
                if (spin && m_spinTurn < 0) { m_spinTurn = m_ch.m_turnSpeed; m_ch.m_turnSpeed = 360; }
                if (spin)
                    m_ch.SetLookDir(Quaternion.Euler(0, -90, 0) * transform.forward, 0f);
                else EndSpin();
            }

            if (MaulMoves.Contains(m_move) && m_whooshIdx < m_clip.Hits.Length)
            {
                // The whoosh plays 9 frames (6 in the second phase) before each hit. For a leap it
                // plays once at takeoff, and the index then jumps to the end.
                float wfrom = m_move == "leap" ? (m_risen ? 14f : 20f) : m_clip.Hits[m_whooshIdx] - (m_risen ? 6f : 9f);
                if (f2 >= wfrom) { Snd("whoosh"); m_whooshIdx = m_move == "leap" ? m_clip.Hits.Length : m_whooshIdx + 1; }
            }
            // A while loop, so every hit frame passed in one long frame still fires in order.
            // m_struck is cleared first so that HitStop judges each hit on its own.
            while (m_hitIdx < m_clip.Hits.Length && f2 >= m_clip.Hits[m_hitIdx])
            {
                m_struck = false;
                Hit(m_move, m_hitIdx);
                HitStop(m_move, m_hitIdx);
                m_hitIdx++;
            }

            // The chain check repeats every frame past the Chain frame until TryChain starts a
            // combo or replaces the clip.
            if (m_clip.Chain >= 0 && f2 >= m_clip.Chain && TryChain()) return;

            if (f2 >= m_clip.Stop)
            {
                // The recovery gap is 0.25 s plus 0.5 (first phase), 0.4 (first phase below half
                // health) or 0.3 (second phase). A heavy move adds 0.65 or 0.45, plus 0.35 if it
                // hit nobody. A missed first-phase slam above half health gives 1.75 s.
                float gap = 0.25f + (m_risen ? 0.3f : Pct() < 0.5f ? 0.4f : 0.5f);
                bool big = BigMoves.Contains(m_move);
                if (big) gap += (m_risen ? 0.45f : 0.65f) + (m_moveStruck ? 0f : 0.35f);
                m_readyAt = Time.time + gap;
                EndSpin();
                if (big) m_punishUntil = m_readyAt;
                m_move = null;
                // After a light move within 10 m, there is a 20% chance (15% in the second phase)
                // to circle for 1–2 s once recovery ends.
                if (!big && m_target != null && Vector3.Distance(m_target.transform.position, transform.position) < 10)
                {
                    if (Random.value < (m_risen ? 0.15f : 0.2f))
                    {
                        m_circleUntil = m_readyAt + Random.Range(1f, 2f);
                        m_circleDir = Random.value < 0.5f ? -1 : 1;
                    }
                }
            }
        }

        /// <summary>
        /// Rolls a follow-up move from the current one, the phase and the target's distance and
        /// angle. Chained moves go through BeginRaw rather than Begin, so a combo never re-rolls
        /// the extra leap count or bumps m_repeat.
        /// </summary>
        bool TryChain()
        {
            if (m_target == null) return false;
            float d = Vector3.Distance(m_target.transform.position, transform.position);

            string chain = null;
            if (m_move == "sweep1" && d < 6.5f && Random.value < 0.45f) chain = "sweep2";
            else if (m_move == "sweep2" && d < 6.5f)
            {
                float r = Random.value;
                if (!m_risen && Pct() < 0.5f && r < 0.3f) chain = "slam";
                else if (r < 0.45f) chain = "sweep3";
            }
            else if (m_move == "leap" && m_leapsLeft > 0 && d > 6) { m_leapsLeft--; chain = "leap"; }
            else if (m_move == "stomp" && d < 5.5f && Vector3.Angle(transform.forward,
                Flat(m_target.transform.position - transform.position)) < 45 && Random.value < 0.5f) chain = "sweep1";
            else if (m_risen && m_move == "leap" && d < 5f && Random.value < 0.5f) chain = "sweep1";
            else if (m_risen && m_move == "sweep3")
            {
                float r = Random.value;
                if (d > 4 && d < 10 && r < 0.5f) chain = "breath";
                else if (d < 3.5f && r < 0.4f) chain = "grab";
            }

            // When no chain comes up, the clip is swapped for a copy without Chain, so the roll is
            // not repeated every frame. It is copied rather than changed because the P1 and P2
            // entries are shared.
            if (chain == null) { m_clip = new Clip { Len = m_clip.Len, Hits = m_clip.Hits, Stop = m_clip.Stop }; return false; }
            int left = m_leapsLeft;
            m_zanim.SetTrigger(chain);
            BeginRaw(chain);
            m_leapsLeft = left;
            m_last = chain;
            m_cooldown[chain] = Time.time + Cooldown(chain, m_risen);
            Log(chain, " (combo)");
            return true;
        }

        /// <summary>
        /// Resolves one hit frame of a move. The maul bone's position stands in for the weapon, or
        /// 3 m ahead when the bone is missing. In the second phase most strikes add 10 spirit
        /// damage.
        /// </summary>
        void Hit(string move, int idx)
        {
            var pos = transform.position;
            var fwd = transform.forward;
            var maul = m_maul != null ? m_maul.position : pos + fwd * 3f;
            float spirit = m_risen ? 10f : 0f;

            if (move == "slam" || move == "leap" || move == "stomp" || move == "coreburst")
                Fx(m_risen ? "warden2_impact" : "warden_impact", Ground(move == "slam" ? maul : pos));
            // The first-phase rockfall starts from heavy landings at most once every 8 s.
            if (!m_risen && (move == "slam" || move == "leap" || move == "stomp")
                && Time.time > m_rockAt)
            { m_rockAt = Time.time + 8f; StartCoroutine(Rockfall()); }
            if (m_risen && move == "leap")
                StartCoroutine(SoulPool(Ground(pos + fwd * 2f)));

            float push = move == "stomp" || move == "coreburst" ? 5f : move == "leap" ? 4f : move == "reap" ? 6.5f : 2.6f;
            // The smash radius matches how far the move reaches: wide around the body for stomp,
            // coreburst and reap, at the landing point for leap, and at the maul otherwise.
            ArenaProps.Smash(move == "stomp" || move == "coreburst" || move == "reap" ? pos : move == "leap" ? pos + fwd * 2f : maul, push, m_ch);

            switch (move)
            {
                case "slam":
                    Strike(p => InCircle(p, maul, 2.4f), Dmg(45, spirit), 60, true);
                    Fx("fx_goblinbrute_groundslam", Ground(maul));
                    if (m_risen) Fx("wfx_soul_hit", Ground(maul) + Vector3.up * 0.4f);
                    // Below half health, a slam also sends three eruptions along the ground
                    // towards the target.
                    if (Pct() < 0.5f && m_target != null)
                        StartCoroutine(Eruptions(maul, Flat(m_target.transform.position - maul).normalized));
                    break;
                case "sweep1": case "sweep2": case "sweep3":
                    Strike(p => InSector(p, m_risen ? 6f : 5.5f, 165f), Dmg(move == "sweep3" ? 30 : 22, spirit), 45, true);
                    Fx(m_risen ? "wfx_soul_hit" : "wfx_dust_hit", maul);
                    break;
                case "hipcheck":
                    // The hipcheck hits a 150° wedge behind the boss, out to 4.5 m.
                    Strike(p => InSector(p, 4.5f, 150f, behind: true), Dmg(18, 0), 85, true);
                    Fx("fx_goblinbrute_groundslam", Ground(pos - fwd * 1.5f));
                    break;
                case "leap":
                {
                    var land = pos + fwd * 2f;
                    // The landing deals 50 within 3.8 m. The ring from 3.8 to 8 m hurts only
                    // players on the ground, so a jump avoids it.
                    Strike(p => InCircle(p, land, 3.8f), Dmg(50, spirit), 70, true);
                    Strike(p => InCircle(p, land, 8f, 3.8f) && p.IsOnGround(), Dmg(12, m_risen ? 6 : 0), 35, true);
                    Fx("fx_goblinbrute_groundslam", Ground(land));
                    Fx(m_risen ? "wfx_soul_burst" : "wfx_dust_ring", m_risen ? Ground(land) + Vector3.up * 2.2f : Ground(land));
                    break;
                }
                case "stomp":
                    Strike(p => InCircle(p, pos, 4.8f), Dmg(25, spirit), 55, true);
                    Fx("fx_goblinbrute_groundslam", Ground(pos));
                    if (m_risen) Fx("wfx_soul_roar", Ground(pos));
                    break;
                // This idx 0 case comes before the general rise case, so rise's first hit takes it
                // and its later hit falls through to the roar branch.
                case "rise" when idx == 0:
                    Strike(p => InCircle(p, pos, 5f), Dmg(0, 0), 60, false);
                    Snd("impact"); Fx("fx_goblinbrute_groundslam", Ground(pos + fwd * 2.5f));
                    break;
                case "rise": case "roar": case "emerge":
                    // No damage, only push: a shove with 40 force for emerge and 90 for rise and
                    // roar.
                    Strike(p => InCircle(p, pos, 7f), Dmg(0, 0), move == "emerge" ? 40 : 90, false);
                    Snd("roar"); if (m_risen) Snd("wail");
                    Fx(m_risen ? "wfx_soul_roar" : "wfx_dust_ring", Ground(pos));
                    break;
                case "breath":
                    // Five ticks of 13 spirit (18 in the second phase) in a 10 m, 50° cone. Its
                    // sound and breath effect play only on the first tick.
                    Strike(p => InSector(p, 10f, 50f), Dmg(0, spirit > 0 ? 18 : 13), 5, true);
                    if (idx == 0) Snd("wail");
                    if (idx == 0) Fx("wfx_soul_breath", m_head != null ? m_head.position + fwd * 0.6f : pos + Vector3.up * 3.5f, Quaternion.LookRotation(fwd));
                    break;
                case "runecircle":
                {
                    // The runecircle strikes players' exact positions, unlike the floor eruption,
                    // which offsets each point by 3–6 m.
                    var spots = Player.GetAllPlayers().Where(p => !p.IsDead()
                        && Vector3.Distance(p.transform.position, pos) < 30f).Select(p => p.transform.position).ToList();
                    Snd("wail");
                    foreach (var sp in spots) Fx("wfx_soul_ring", sp);
                    StartCoroutine(Pillars(spots, Dmg(10, 30)));
                    break;
                }
                case "grab":
                    // The first living player in a 3.4 m, 70° cone is caught on the first hit. The
                    // second hit strikes only that player, if still alive, and cannot be blocked.
                    if (idx == 0)
                        m_caught = Player.GetAllPlayers().FirstOrDefault(p => !p.IsDead() && InSector(p, 3.4f, 70f));
                    else if (idx == 1 && m_caught != null && !m_caught.IsDead())
                    {
                        // A local copy fixes the victim for the lambda and the effect positions.
                        var victim = m_caught;
                        Strike(p => p == victim, Dmg(45, 15), 100, false);
                        Snd("impact"); Fx("fx_goblinbrute_groundslam", Ground(victim.transform.position));
                        Fx("wfx_soul_hit", victim.transform.position + Vector3.up);
                    }
                    break;
                case "thrust":
                    Strike(p => InSector(p, 6.8f, 40f), Dmg(35, spirit), 75, true);
                    Fx(m_risen ? "wfx_soul_hit" : "wfx_dust_hit", maul);
                    Fx("fx_goblinbrute_groundslam", Ground(maul));
                    break;
                case "reap":
                {
                    // Strikes the side the maul is on; with the maul over the body, the right side.
                    var side = Flat(maul - pos).sqrMagnitude > 0.01f ? Flat(maul - pos).normalized : transform.right;
                    Strike(p => { var to = Flat(p.transform.position - pos);
                        // A 100° wedge (±50° around the maul side), 6.5 m out and within 3.5 m
                        // vertically.
                        return to.magnitude < 6.5f && Vector3.Angle(side, to) <= 50f
                            && Mathf.Abs(p.transform.position.y - pos.y) < 3.5f; },
                        Dmg(22, spirit), 45, true);
                    Fx("wfx_soul_hit", maul);
                    break;
                }
                case "coreburst":
                    // Mostly spirit damage in a 5.5 m circle, with a hard push.
                    Strike(p => InCircle(p, pos, 5.5f), Dmg(10, 45), 80, true);
                    Snd("impact"); Fx("warden_burst", pos + Vector3.up * 2f);
                    Fx("wfx_soul_burst", pos + Vector3.up * 2.5f);
                    break;
            }
        }

        /// <summary>
        /// Plays ground effects at frames 14 and 40 of emerge, timed by waiting 14/30 s and then
        /// 26/30 s.
        /// </summary>
        IEnumerator EmergeDust()
        {
            yield return new WaitForSeconds(14 / Fps);
            Fx("fx_goblinbrute_groundslam", Ground(transform.position + transform.forward * 1.2f));
            Snd("impact");
            yield return new WaitForSeconds(26 / Fps);
            Fx("fx_goblinbrute_groundslam", Ground(transform.position));
            Snd("grunt");
        }

        /// <summary>
        /// Three 1.6 m blasts at 3, 5 and 7 m along dir, 0.25 s apart. The direction is fixed when
        /// the slam lands.
        /// </summary>
        IEnumerator Eruptions(Vector3 from, Vector3 dir)
        {
            for (int i = 1; i <= 3; i++)
            {
                yield return new WaitForSeconds(0.25f);
                var at = Ground(from + dir * (2f * i + 1f));
                Strike(p => InCircle(p, at, 1.6f), Dmg(15, 0), 30, true);
                Fx("fx_goblinbrute_groundslam", at);
            }
        }

        /// <summary>
        /// The spots are fixed at cast time and struck after 1.2 s of warning. Each spot gets its
        /// own local copy for the lambda.
        /// </summary>
        IEnumerator Pillars(List<Vector3> spots, HitData.DamageTypes dmg)
        {
            yield return new WaitForSeconds(1.2f);
            foreach (var c in spots)
            {
                Vector3 center = c;
                Strike(p => InCircle(p, center, 2f), dmg, 40, false);
                Fx("wfx_soul_pillar", center);
                Fx(m_risen ? "warden2_impact" : "warden_impact", center);
            }
        }

        /// <summary>
        /// Dust marks a random point within 1.5 m of each living player within 20 m. 1.2 s later
        /// each point takes a 1.8 m strike.
        /// </summary>
        IEnumerator Rockfall()
        {
            var spots = Player.GetAllPlayers().Where(p => !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < 20f)
                .Select(p => { Vector2 off = Random.insideUnitCircle * 1.5f; return Ground(p.transform.position + new Vector3(off.x, 0, off.y)); }).ToList();
            foreach (var c in spots) Fx("wfx_dustfall", c);
            yield return new WaitForSeconds(1.2f);
            foreach (var c in spots)
            {
                Vector3 center = c;
                HazardStrike(p => InCircle(p, center, 1.8f), Dmg(20, 0), 20);
                Fx("fx_goblinbrute_groundslam", center);
                Fx("warden_impact", center);
            }
        }

        /// <summary>
        /// Twelve ticks of 0.5 s, 6 s in all, of 6 spirit in a 2.8 m circle. The loop stops early
        /// once the boss is dead or destroyed.
        /// </summary>
        IEnumerator SoulPool(Vector3 at)
        {
            Fx("wfx_soul_pool", at);
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (m_ch == null || m_ch.IsDead()) yield break;
                HazardStrike(p => InCircle(p, at, 2.8f), Dmg(0, 6), 0);
            }
        }

        /// <summary>
        /// Restores both hit flags afterwards, so area hazards cause no hit-stop and do not shorten
        /// a heavy move's recovery.
        /// </summary>
        void HazardStrike(System.Func<Player, bool> inShape, HitData.DamageTypes dmg, float push)
        {
            bool struck = m_struck, moveStruck = m_moveStruck;
            Strike(inShape, dmg, push, false);
            m_struck = struck; m_moveStruck = moveStruck;
        }

        static HitData.DamageTypes Dmg(float blunt, float spirit) =>
            new HitData.DamageTypes { m_blunt = blunt, m_spirit = spirit };

        /// <summary>
        /// Heavy hits always freeze the animation at 0.03 speed for 0.1 s; other hits freeze for
        /// 0.07 s, but only if they struck someone. Breath, roar, emerge and coreburst never
        /// freeze.
        /// </summary>
        void HitStop(string move, int idx)
        {
            bool heavy = move == "slam" || (move == "rise" && idx == 0) || move == "leap" || move == "runecircle"
                || (move == "grab" && idx == 1);
            if (!heavy && !m_struck) return;
            if (move == "breath" || move == "roar" || move == "emerge" || move == "coreburst") return;
            m_speed = WardenTuning.HitStopSpeed;
            m_zanim.SetSpeed(m_speed);
            m_holdUntil = Time.time + (heavy ? WardenTuning.HitStopGround : WardenTuning.HitStopConnect);
        }

        /// <summary>
        /// Checks every player against the shape and damages each one inside it. Any hit sets both
        /// flags, including delayed strikes from Eruptions and Pillars.
        /// </summary>
        void Strike(System.Func<Player, bool> inShape, HitData.DamageTypes dmg, float push, bool blockable)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !inShape(p)) continue;
                var h = new HitData
                {
                    m_damage = dmg, m_point = p.GetCenterPoint(),
                    m_dir = Flat(p.transform.position - transform.position).normalized,
                    m_pushForce = push, m_blockable = blockable, m_dodgeable = true,
                    m_staggerMultiplier = 1f
                };
                h.SetAttacker(m_ch);
                p.Damage(h);
                m_struck = true;
                m_moveStruck = true;
            }
        }

        /// <summary>
        /// Horizontal distance must lie between rMin and r, and the height difference must be under
        /// 3 m.
        /// </summary>
        static bool InCircle(Player p, Vector3 c, float r, float rMin = 0)
        {
            var to = p.transform.position - c;
            float f = Flat(to).magnitude;
            return f <= r && f >= rMin && Mathf.Abs(to.y) < 3f;
        }

        /// <summary>
        /// angle is the full width, so each side of the facing gets half of it. The height limit is
        /// 3.5 m.
        /// </summary>
        bool InSector(Player p, float r, float angle, bool behind = false)
        {
            var to = p.transform.position - transform.position;
            var flat = Flat(to);
            if (flat.magnitude > r || Mathf.Abs(to.y) > 3.5f) return false;
            Vector3 facing = behind ? -transform.forward : transform.forward;
            return Vector3.Angle(facing, flat) <= angle * 0.5f;
        }

        /// <summary>
        /// The riposte bonus multiplies damage by 1.5 and is used up by the first hit. In the
        /// second phase, a hit within 1.1 m of a point 0.6 m in front of the chest bone also
        /// multiplies damage and poise by 1.5, and the two stack to 2.25.
        /// </summary>
        internal void OnIncoming(HitData hit)
        {
            float dm = 1f;
            float poise = 1f;
            if (Time.time < m_riposteUntil) { dm *= WardenTuning.RiposteBonus; m_riposteUntil = 0f; }
            if (m_risen && m_chest != null
                && Vector3.Distance(hit.m_point, m_chest.position + transform.forward * 0.6f) < 1.1f) { dm *= WardenTuning.CoreBonus; poise = WardenTuning.CoreBonus; }
            if (dm != 1f) hit.m_damage.Modify(dm);

            float dmg = hit.GetTotalDamage();
            if (hit.GetAttacker() is Player p)
            {
                var z = p.GetZDOID();
                // Threat records damage after the multipliers.
                m_threat[z] = (m_threat.TryGetValue(z, out float v) ? v : 0f) + dmg;
            }
            // Example: in the second phase, 20 damage to the chest during a punish window becomes
            // 30 damage with poise ×2.25, so 67.5 poise, enough for the 60 threshold.
            if (Time.time < m_punishUntil) poise *= 1.5f;
            // AddPoise returns true both on a stagger and while poise is blocked, so no flinch
            // happens during the 12 s immunity either.
            if (AddPoise(dmg * poise)) return;
            // A flinch needs the boss idle between moves, a hit of at least 15, and at least 4 s
            // since the last flinch.
            if (m_move == null && !m_reviving && !m_dying && dmg >= 15 && Time.time > m_flinchAt)
            { m_flinchAt = Time.time + 4f; m_zanim.SetTrigger("flinch"); BeginRaw("flinch"); }
        }

        // A parry from any client lands here, on the owner, and counts towards a stagger.
        void RPC_Parried(long sender)
        {
            if (!m_nv.IsOwner() || m_reviving || m_dying) return;
            float need = m_risen ? WardenTuning.PoiseP2 : WardenTuning.PoiseP1;
            // Moving the window start forward while it is still open keeps poise already gathered
            // from expiring. Each parry adds 40% of the threshold (28 or 24), so three parries in
            // one window cause a stagger.
            if (Time.time - m_poiseStart <= WardenTuning.PoiseWindow) m_poiseStart = Time.time;
            AddPoise(need * WardenTuning.ParryPoise);
        }

        /// <summary>
        /// Returns true if a stagger started, or if poise is blocked by immunity, an ongoing
        /// stagger, roar or emerge.
        /// </summary>
        bool AddPoise(float amount)
        {
            if (Time.time < m_poiseImmuneUntil || m_move == "stagger" || m_move == "roar" || m_move == "emerge") return true;
            // The window lasts 8 s from its start, not from the last hit.
            if (Time.time - m_poiseStart > WardenTuning.PoiseWindow) { m_poise = 0; m_poiseStart = Time.time; }
            m_poise += amount;
            float need = m_risen ? WardenTuning.PoiseP2 : WardenTuning.PoiseP1;
            if (m_poise >= need)
            {
                m_poise = 0;
                m_poiseImmuneUntil = Time.time + WardenTuning.PoiseImmune;
                m_zanim.SetTrigger("stagger");
                BeginRaw("stagger");
                // The riposte window lasts as long as the stagger: 66/30 = 2.2 s in the first
                // phase, 56/30 ≈ 1.87 s in the second.
                m_riposteUntil = Time.time + m_clip.Stop / Fps;
                Fx(m_risen ? "wfx_soul_hit" : "wfx_dust_hit", m_chest != null ? m_chest.position : transform.position + Vector3.up * 2.5f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only after Die has set m_deathReady. Before that, the owner holds health at
        /// 1 and returns false; non-owners return false without touching health.
        /// </summary>
        internal bool OnZeroHealth()
        {
            if (m_deathReady) return true;
            if (!m_nv.IsOwner()) return false;
            m_ch.SetHealth(1f);
            // Further calls during a revive or death only pin health to 1.
            if (m_reviving || m_dying) return false;

            m_move = null;
            m_ai.StopMoving();
            if (m_speed != 1) { m_speed = 1; m_zanim.SetSpeed(1); }

            // The first phase starts the revive; the second starts the real death.
            if (!m_risen)
            {
                m_reviving = true;
                m_zanim.SetTrigger("collapse");
                Snd("collapse");
                Fx("warden_deathgroan", transform.position + Vector3.up * 2.5f);
                StartCoroutine(Revive());
            }
            else
            {
                m_dying = true;
                m_zanim.SetTrigger("death");
                Snd("death");
                Snd("deathwail");
                StartCoroutine(Die());
            }
            return false;
        }

        /// <summary>
        /// Waits 2, 1.5 and 2 s (5.5 s in all) through the effect stages, then shoves nearby
        /// players and spawns the second-phase prefab at the boss's current position. The position
        /// saved at the start places the effects. The boss object is destroyed whether or not the
        /// prefab exists.
        /// </summary>
        IEnumerator Revive()
        {
            var pos = transform.position;
            LogSummary();
            yield return new WaitForSeconds(2f);
            Fx("wfx_soul_rise", Ground(pos) + Vector3.up * 1.5f);
            Fx("warden_gather", pos + Vector3.up * 1.5f);
            Fx("warden_soulriser", pos + Vector3.up * 1.5f);
            yield return new WaitForSeconds(1.5f);
            Fx("wfx_soul_ring", Ground(pos));
            yield return new WaitForSeconds(2f);
            Fx("fx_goblinbrute_groundslam", Ground(pos));
            Fx("warden_burst", pos + Vector3.up * 2f);
            Fx("warden_soulburst", pos + Vector3.up * 2f);
            Fx("wfx_soul_burst", Ground(pos) + Vector3.up * 2.2f);
            Strike(p => InCircle(p, pos, 8f), Dmg(0, 0), 60, false);

            var risen = ZNetScene.instance.GetPrefab("Einherjar_BarrowWarden_Risen");
            if (risen != null)
            {
                var go = Object.Instantiate(risen, transform.position, transform.rotation);
                // The pairing and the list of hitters carry across to the risen form.
                long pair = m_nv.GetZDO().GetLong("einherjar_pair");
                var znv = go.GetComponent<ZNetView>();
                // Each value is copied only when present and the new object's network view is
                // valid.
                if (pair != 0 && znv != null && znv.IsValid()) znv.GetZDO().Set("einherjar_pair", pair);
                var hitters = m_nv.GetZDO().GetString("Einherjar_Hitters");
                if (hitters.Length > 0 && znv != null && znv.IsValid()) znv.GetZDO().Set("Einherjar_Hitters", hitters);
            }
            else
                Plugin.Log.LogWarning("Barrow Warden: no Risen prefab, the fight ends here.");
            m_nv.Destroy();
        }

        /// <summary>
        /// Waits 3.8 s when the ragdoll prefab exists and 7 s otherwise. It then sets a push of 5–8
        /// forward with up to ±2.4 sideways scatter. m_deathReady is set before health reaches
        /// zero, so OnZeroHealth lets this death through.
        /// </summary>
        IEnumerator Die()
        {
            LogSummary();
            bool rag = ZNetScene.instance.GetPrefab("Einherjar_BarrowWarden_Risen_ragdoll") != null;
            yield return new WaitForSeconds(rag ? 3.8f : 7f);
            Fx("wfx_soul_death", transform.position + Vector3.up * 2f);
            Vector3 scatter = transform.right * Random.Range(-1.2f, 1.2f);
            m_ch.m_pushForce = (transform.forward * Random.Range(2.5f, 4f) + scatter) * 2f;
            m_deathReady = true;
            m_ch.SetHealth(0f);
            m_ch.CheckDeath();
        }

        void Fx(string name, Vector3 pos) { Fx(name, pos, transform.rotation); }
        /// <summary>
        /// Sounds are effect names with a per-phase prefix, played 2.5 m above the body.
        /// </summary>
        void Snd(string what) { Fx((m_risen ? "warden2_" : "warden_") + what, transform.position + Vector3.up * 2.5f); }
        void Fx(string name, Vector3 pos, Quaternion rot)
        {
            // Everybody includes this peer, so the owner also spawns its effects through RPC_Fx.
            m_nv.InvokeRPC(ZNetView.Everybody, "WardenFx", name, pos, rot);
        }

        /// <summary>
        /// Looks up the effect in WardenSfx first, then among the scene prefabs, then in the
        /// fallback table. Spawned objects are destroyed after 12 s, and effects named wfx_ also
        /// get a light fade.
        /// </summary>
        void RPC_Fx(long sender, string name, Vector3 pos, Quaternion rot)
        {
            var prefab = WardenSfx.Get(name) ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);
            if (prefab == null)
            {
                if (s_fallbackFx.TryGetValue(name, out var sub) && ZNetScene.instance != null)
                    prefab = ZNetScene.instance.GetPrefab(sub);
                if (s_missingFx.Add(name))
                {
                    Plugin.Log.LogInfo("Barrow Warden: effect " + name + " not found" + (prefab != null ? ", using a stand-in" : ""));
                    // Only the first missing effect also logs the loaded prefab names that match a
                    // pattern.
                    if (s_missingFx.Count == 1 && ZNetScene.instance != null)
                        Plugin.Log.LogInfo("Barrow Warden: effect names on offer: " + string.Join(", ",
                            ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
                                .Where(g => g != null && System.Text.RegularExpressions.Regex.IsMatch(g.name, "(?i)^(s?fx|vfx)_.*(goblin|dragon|fader|shock|nova|breath|punch|taunt|glow|lightning|thunder)"))
                                .Select(g => g.name).Distinct()));
                }
                if (prefab == null) return;
            }
            var go = Object.Instantiate(prefab, pos, rot);
            if (name.StartsWith("wfx_")) go.AddComponent<WardenLightFade>();
            Object.Destroy(go, 12f);
            if (s_shake.TryGetValue(name, out float shake) && GameCamera.instance != null
                && prefab.GetComponentInChildren<CamShaker>(true) == null)
                GameCamera.instance.AddShake(pos, 35f, shake, false);
        }

        /// <summary>
        /// Counts each move for the tally and logs it. The distance shows as −1 when there is no
        /// target.
        /// </summary>
        void Log(string move, string note)
        {
            m_used[move] = m_used.TryGetValue(move, out int n) ? n + 1 : 1;
            float d = m_target != null ? Vector3.Distance(m_target.transform.position, transform.position) : -1;
            Plugin.Log.LogInfo($"Barrow Warden fight: {(m_risen ? "P2" : "P1")} {move}{note} d={d:F1} hp={Pct() * 100:F0}%");
        }

        void LogSummary()
        {
            Plugin.Log.LogInfo("Barrow Warden fight: " + (m_risen ? "P2" : "P1") + " tally "
                + string.Join(", ", m_used.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")));
        }

        /// <summary>
        /// The Max(1) keeps the division valid when max health reads zero.
        /// </summary>
        float Pct() => m_ch.GetHealth() / Mathf.Max(1, m_ch.GetMaxHealth());
        int PlayersNear() => Player.GetAllPlayers().Count(p => !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < 30f);
        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        static Vector3 Ground(Vector3 p)
        {
            // Falls back to the given position when no solid height is found.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 3)) return new Vector3(p.x, h, p.z);
            return p;
        }

        const string FlaskKey = "einherjar_flask";

        /// <summary>
        /// True within 2.5 s of MarkFlask. It uses network time, so every peer agrees. A player
        /// never marked reads the default −100 and gets false.
        /// </summary>
        static bool Drinking(Player p)
        {
            var zdo = p != null && p.m_nview != null ? p.m_nview.GetZDO() : null;
            return zdo != null && ZNet.instance.GetTimeSeconds() - zdo.GetFloat(FlaskKey, -100f) < 2.5;
        }

        // Stamps the drinking time on the player's shared state, so every copy of the fight sees it.
        public static void MarkFlask(Player p)
        {
            var zdo = p != null && p.m_nview != null ? p.m_nview.GetZDO() : null;
            if (zdo == null) return;
            zdo.Set(FlaskKey, (float)ZNet.instance.GetTimeSeconds());
        }
    }
}
