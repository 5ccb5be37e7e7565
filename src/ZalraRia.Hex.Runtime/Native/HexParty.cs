/*
 * Spawns short confetti bursts at the hit point when an attacker that has the "party_hits" option
 * on per HexMovement.On damages a living non-player creature. A Harmony prefix on Character.Damage
 * decides whether the hit qualifies, and the postfix checks again before calling Emit. Emit builds
 * one shared material the first time it is needed, keeps at most 16 bursts, and records the local
 * player and session generation. Tick drops everything when either of those changes or the option
 * is turned off, and it removes bursts that have finished. On any failure Emit destroys the partly
 * built object and logs a single warning.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace ZalraRia.Hex.Runtime.Native;
internal static class HexParty
{
 /// <summary>
 /// Bursts are kept oldest first, so index 0 is the one evicted when the cap is reached.
 /// </summary>
 static Material material;static readonly List<ParticleSystem> bursts=new();
 static readonly System.Random random=new(); static readonly Color[] colors={new(1,.65f,.1f),new(1,.3f,.4f),new(.3f,.8f,1),new(.4f,1,.5f),new(.8f,.4f,1)};
 static BepInEx.Logging.ManualLogSource log;static Player actor;static long generation;static bool warned;
 internal static void Initialize(BepInEx.Logging.ManualLogSource logger){log=logger;warned=false;}
 internal static void Reset(){foreach(ParticleSystem value in bursts) if(value!=null) UnityEngine.Object.Destroy(value.gameObject);bursts.Clear();if(material!=null) UnityEngine.Object.Destroy(material);material=null;actor=null;}
 internal static void Shutdown(){Reset();log=null;}
 /// <summary>
 /// Does nothing while nothing is held. Pruning walks backwards so that RemoveAt never shifts
 /// entries that have not been visited yet.
 /// </summary>
 internal static void Tick(){if(actor!=null||material!=null||bursts.Count>0)if(actor==null||actor!=Player.m_localPlayer||generation!=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation||!HexMovement.On(actor,"party_hits"))Reset();else
 for(int i=bursts.Count-1;i>=0;i--)if(bursts[i]==null||!bursts[i].IsAlive()){if(bursts[i]!=null)UnityEngine.Object.Destroy(bursts[i].gameObject);bursts.RemoveAt(i);}}
 static bool Finite(Vector3 point)=>!float.IsNaN(point.x)&&!float.IsNaN(point.y)&&!float.IsNaN(point.z)&&!float.IsInfinity(point.x)&&!float.IsInfinity(point.y)&&!float.IsInfinity(point.z);
 static void Emit(Vector3 point)
 {
  GameObject root=null;
  // Calling Tick first clears state left by a previous player or session before the material and
  // list are reused.
  try{Tick();
  if(material==null){Shader shader=Shader.Find("Sprites/Default");if(shader==null)throw new InvalidOperationException();material=new(shader){mainTexture=Texture2D.whiteTexture};}
  if(bursts.Count>=16){var oldest=bursts[0];if(oldest!=null)UnityEngine.Object.Destroy(oldest.gameObject);bursts.RemoveAt(0);}
  // Stopping with clear, and turning off emission and shape, leaves only the 28 explicit Emit
  // calls below as the source of particles.
  root=new("Cyribex.Hex.PartyHit");root.transform.position=point;ParticleSystem system=root.AddComponent<ParticleSystem>();system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var m=system.main;m.playOnAwake=false;m.loop=false;m.duration=2.5f;m.startLifetime=2.5f;m.simulationSpace=ParticleSystemSimulationSpace.World;m.gravityModifier=.35f;m.maxParticles=28;m.startSize3D=true;m.startSizeX=.06f;m.startSizeY=.12f;var e=system.emission;e.enabled=false;var s=system.shape;s.enabled=false;
  var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(.8f,.5f),new GradientAlphaKey(0,1)});
  // Each particle gets x and z velocity in [-1.5, 1.5) and y velocity in [1, 3), so it rises
  // before the 0.35 gravity modifier pulls it back down.
  var c=system.colorOverLifetime;c.enabled=true;c.color=gradient;var rotation=system.rotationOverLifetime;rotation.enabled=true;rotation.z=new(-6,6);system.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;actor=Player.m_localPlayer;generation=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;system.Play();for(int i=0;i<28;i++)system.Emit(new ParticleSystem.EmitParams{startColor=colors[random.Next(colors.Length)],velocity=new(((float)random.NextDouble()*3)-1.5f,((float)random.NextDouble()*2)+1,((float)random.NextDouble()*3)-1.5f),rotation=((float)random.NextDouble()*360)},1);bursts.Add(system);}
  catch{if(root!=null)UnityEngine.Object.Destroy(root);if(!warned){warned=true;log?.LogWarning("Hex Party Hits visual unavailable; native hits continue.");}}
 }
 [HarmonyPatch(typeof(Character),"Damage")]
 static class CreatureHit
 {
  /// <summary>
  /// The state is captured before Damage runs, so the target's player, dead and network checks
  /// reflect the target as it was when hit.
  /// </summary>
  static void Prefix(Character __instance,HitData hit,out bool __state)
  =>__state=ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi&&__instance!=null&&!__instance.IsPlayer()&&!__instance.IsDead()&&__instance.m_nview!=null&&__instance.m_nview.IsValid()&&hit!=null&&Finite(hit.m_point)&&HexMovement.On(hit.GetAttacker(),"party_hits");
  static void Postfix(HitData hit,bool __state){if(__state&&hit!=null&&Finite(hit.m_point)&&HexMovement.On(hit.GetAttacker(),"party_hits"))Emit(hit.m_point);}
 }

}
