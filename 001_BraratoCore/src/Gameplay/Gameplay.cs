/*
 * Defines sector and raid-mode content records and turns a sector's faction influence into
 * repeatable NPC spawn numbers. SectorFor picks a sector for a layout from a seed. NpcMix merges
 * sector influence with the layout's factions into normalized weights and a density factor.
 * NpcCounts splits a rounded NPC total across those weights, ordering ties by ordinal key so the
 * same inputs give the same counts.
 */
namespace Brarato.Core.Gameplay;
using Brarato.Core.Content; using Brarato.Core.Contracts; using Brarato.Core.Loot; using System.Text.Json;
public sealed record SectorDefinition { public required string Id { get; init; } public required string Name { get; init; } public string OwnerFactionId { get; init; } = ""; public float NpcDensity { get; init; } = 1; public IReadOnlyDictionary<string,float> Influence { get; init; } = new Dictionary<string,float>(); public IReadOnlyList<string> Layouts { get; init; } = Array.Empty<string>(); }
public static class Territory {
 public const float MinInfluence=.15f; public const float LayoutFactionBonus=.3f;
 /// <summary>
 /// Returns null when no sector lists the layout. Candidates are sorted by Id before the seeded
 /// pick, so input dictionary order never changes the result.
 /// </summary>
 public static string? SectorFor(string layoutId, ulong seed, IReadOnlyDictionary<string,SectorDefinition> sectors){var c=sectors.Values.Where(s=>s.Layouts.Contains(layoutId)).OrderBy(s=>s.Id,StringComparer.Ordinal).ToList();return c.Count==0?null:c[new DeterministicRng(seed^0x5EC7u).Range(0,c.Count-1)].Id;}
 /// <summary>
 /// A faction below MinInfluence is dropped unless the layout names it, and layout factions get a
 /// bonus of LayoutFactionBonus. For example, influence {a:.6, b:.1} with layout [b] gives a=.6 and
 /// b=.4, which sum to 1. Density becomes NpcDensity*(.75+.5*.6), which is 1.05 times NpcDensity.
 /// </summary>
 public static (IReadOnlyDictionary<string,float> Weights,float Density) NpcMix(SectorDefinition sector,RaidDefinition layout,IReadOnlyDictionary<string,float>? influence=null){influence??=sector.Influence;var m=new SortedDictionary<string,float>(StringComparer.Ordinal);foreach(var f in influence.Keys.Union(layout.FactionIds)){float w=influence.GetValueOrDefault(f),b=layout.FactionIds.Contains(f)?LayoutFactionBonus:0;if(w<MinInfluence&&b==0)continue;m[f]=w+b;}float t=m.Values.Sum();if(t>0)foreach(var f in m.Keys.ToList())m[f]/=t;float c=influence.Count==0?0:influence.Values.Max();return(m,sector.NpcDensity*(.75f+.5f*c));}
 /// <summary>
 /// Uses largest remainders: each faction gets the floor of its share, and leftover NPCs go to the
 /// biggest fractional parts. For example, a total of 3 with weights .5/.5 gives 1.5 each, floored
 /// to 1 and 1. The spare NPC goes to the ordinally first key.
 /// </summary>
 public static IReadOnlyDictionary<string,int> NpcCounts(NpcDifficultyProfile profile,IReadOnlyDictionary<string,float> weights,float density){int total=Math.Max(1,(int)MathF.Round(profile.NpcCount*density));var e=weights.OrderBy(kv=>kv.Key,StringComparer.Ordinal).Select(kv=>(kv.Key,x:kv.Value*total)).ToList();var c=e.ToDictionary(x=>x.Key,x=>(int)MathF.Floor(x.x),StringComparer.Ordinal);int d=total-c.Values.Sum();foreach(var x in e.OrderByDescending(x=>x.x-MathF.Floor(x.x)).ThenBy(x=>x.Key,StringComparer.Ordinal).Take(d))c[x.Key]++;return c;}
}
public enum ObjectiveKind {None,BossRequired,KillCount,Hunt,Escort,AreaControl,ExtractionHold,PvpRaid,Assault,Defense,HoldTheLine,Assassination,RealTimeWar,Extract,ExtractWithLoot,PartyNpcKills,FactionKills,ObjectiveEvents,LootValue,SecureOutposts}
public sealed record ObjectiveDefinition{public ObjectiveKind Kind{get;init;}public string Description{get;init;}=""; public int Target{get;init;}=1;public bool Shared{get;init;}public int RewardCredits{get;init;}public IReadOnlyList<ItemAmount> RewardItems{get;init;}=Array.Empty<ItemAmount>();public int ReputationReward{get;init;}public int WarContribution{get;init;}}
public enum PartyHostility {Hostile,SharedPartyLanguage,SkillCheckDiplomacy}
public sealed record RaidModeDefinition{ public required string Id{get;init;}public RaidMode Mode{get;init;}public required string Name{get;init;}public string Description{get;init;}="";public IReadOnlyList<QueueType> AllowedQueues{get;init;}=Array.Empty<QueueType>();public IReadOnlyList<string> Layouts{get;init;}=Array.Empty<string>();public int MaxPlayers{get;init;}=1;public float PvpPressure{get;init;}public float DifficultyBias{get;init;}public float LootMultiplier{get;init;}=1;public float RareLootChance{get;init;}public FriendlyFirePolicy FriendlyFire{get;init;}=FriendlyFirePolicy.None;public PartyHostility PartyHostility{get;init;}=PartyHostility.Hostile;public ObjectiveDefinition Objective{get;init;}=new();}
