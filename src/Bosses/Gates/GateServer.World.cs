/*
 * The world tick of the boss barrows' server half. It refreshes the arena list the fight tick
 * walks, ends a summoned fight whose boss is gone, removes pairs that have lost their entrance or
 * their place among the current barrows once nobody is in the arena, and places the barrows the
 * current boss still lacks, retrying after SpawnRetry when too few spots are found.
 */
using System.Collections.Generic;
using System.Linq;

namespace Einherjar.Bosses.Gates
{
    public partial class GateServer
    {
        private void WorldTick(float now)
        {
            m_arenas = GatePrefabs.AllWithPrefab(GatePrefabs.ArenaName);
            var current = CurrentEntrances();
            foreach (ZDO arena in m_arenas)
            {
                // Once the summoned boss has had LostBossGrace to appear, no boss left means the
                // fight is over: won when the risen form's death set the defeat key, else lost.
                var fight = FightOf(arena);
                if (fight.State == Einherjar.Core.FightState.Fighting && BossesOf(Pair(arena)).Count == 0 &&
                    now - m_summonedAt.GetValueOrDefault(arena.m_uid) > LostBossGrace)
                {
                    if (Defeated(arena)) fight.BossDied(true); else fight.BossLost();
                    Write(arena, fight);
                }
                // A pair without its entrance, or whose boss is beaten and that is no rematch, goes
                // once nobody is in its arena.
                var entrance = ZDOMan.instance.GetZDO(arena.GetZDOID(GatePrefabs.KLink));
                if (!current.Contains(entrance) && !AnyoneNear(arena.GetPosition(), 40f)) RemovePair(arena, entrance);
            }
            var boss = Einherjar.Core.BossGates.CurrentBoss(ZoneSystem.instance.GetGlobalKeys());
            int missing = boss == null ? 0 : boss.Entrances - current.Count(e => !Rematch(e));
            if (missing > 0 && now >= m_nextSpawnTry && EnsureGates(boss, current, missing) < missing)
                m_nextSpawnTry = now + SpawnRetry;
        }
    }
}
