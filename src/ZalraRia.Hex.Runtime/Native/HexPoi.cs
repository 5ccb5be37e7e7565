/*
 * Puts markers for world locations on the large map, either trader sites or other sites labelled
 * as bosses. Rows come from one of three sources: a server reads ZoneSystem's placed instances
 * directly; a client awaits a "cyribex.thing.poi" capability; and an estimate reruns the native
 * location generation in a hidden sandbox ZoneSystem. Each request first calls Reset, then
 * snapshots the player, ZNet and session generation. Tick resets as soon as any of these no longer
 * matches or permission is lost. Otherwise Tick polls the pending task or the estimate, and Draw,
 * called from Tick and from a Minimap.UpdatePins postfix, builds the markers lazily under the
 * large pin root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace ZalraRia.Hex.Runtime.Native;
internal static class HexPoi
{
 /// <summary>
 /// Each row holds the prefab name, the x, y and z position, and a placed flag. The list is
 /// replaced whole and is empty when there are no results.
 /// </summary>
 static IReadOnlyList<System.Tuple<string,float,float,float,bool>> rows=System.Array.Empty<System.Tuple<string,float,float,float,bool>>();
 /// <summary>
 /// active stays true from a request until Reset. renderDirty makes the next Draw refresh marker
 /// positions and labels.
 /// </summary>
 static Task<IReadOnlyList<System.Tuple<string,float,float,float,bool>>> pending;static CancellationTokenSource cancel;static Player actor;static ZNet net;static Minimap map;static RectTransform root;static bool active,estimated,renderDirty;
 /// <summary>
 /// reportedProgress is the last Completed count announced, so progress is shown after every
 /// further 50 definitions.
 /// </summary>
 static HexPoiEstimate estimate;static int reportedProgress;
 /// <summary>
 /// This is -1 while idle, and Reset restores it.
 /// </summary>
 static long session=-1;
 static readonly List<(RectTransform root,TMPro.TMP_Text text)> markers=new();
 /// <summary>
 /// Tick re-evaluates this every frame, so if the Reveal decision is withdrawn the overlay is
 /// cleared.
 /// </summary>
 static bool Allowed=>Plugin.Ready&&Plugin.Active&&Plugin.Settings?.Enabled.Value==true&&Plugin.Settings.MapTools.Value&&ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi&&HexMovement.Owned(Player.m_localPlayer)&&ZalraRia.Cyribex.Crucible.CyribexMischief.Decide("com.cyribex.hex",ZalraRia.Cyribex.Crucible.MischiefCategory.Reveal).Allowed;
 /// <summary>
 /// Registers the two action keys that the requests later pass to TryUse.
 /// </summary>
 internal static void Initialize(){ZalraRia.Cyribex.Crucible.CyribexMischief.Cheats.Tag("com.cyribex.hex","Map.Poi",ZalraRia.Cyribex.Crucible.MischiefCategory.Reveal);ZalraRia.Cyribex.Crucible.CyribexMischief.Cheats.Tag("com.cyribex.hex","Map.Estimate",ZalraRia.Cyribex.Crucible.MischiefCategory.Reveal);}
 static string Unavailable(string key){Reset();return HexText.Text(key);}
 internal static string Request()
 {
  if(!Plugin.Ready||!Plugin.Active||Plugin.Settings?.Enabled.Value!=true||!Plugin.Settings.MapTools.Value||!ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi||!HexMovement.Owned(Player.m_localPlayer))return HexText.Text("map_unavailable");
  if(!ZalraRia.Cyribex.Crucible.CyribexMischief.TryUse("com.cyribex.hex","Map.Poi",ZalraRia.Cyribex.Crucible.MischiefCategory.Reveal,HexText.Text("poi_actual")))return HexText.Text("actions_denied");
  // Reset comes first so that any earlier task is cancelled and any earlier estimate is disposed
  // before new snapshots are taken.
  Reset();actor=Player.m_localPlayer;net=ZNet.instance;session=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;if(net==null)return Unavailable("poi_unavailable");try
  {
   if(net.IsServer())
   {
    // The server already holds the location instances, so this path finishes at once without a
    // pending task.
    ZoneSystem zones=ZoneSystem.instance;if(zones==null||!zones.LocationsGenerated||zones.m_locationInstances==null)return Unavailable("poi_unavailable");
    // Item5 carries m_placed. A location with no definition gets an empty name.
    rows=HexPoiRows.Select(zones.m_locationInstances.Values.Select(location=>System.Tuple.Create(location.m_location?.m_prefabName??"",location.m_position.x,location.m_position.y,location.m_position.z,location.m_placed)));
    active=renderDirty=true;return HexText.Format("poi_loaded",rows.Count);
   }
   // A client needs a provider registered under HexPoiRows.Version. Without one, the request ends
   // with "poi_thing_required".
   if(!ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<System.Func<CancellationToken,Task<IReadOnlyList<System.Tuple<string,float,float,float,bool>>>>>("cyribex.thing.poi",HexPoiRows.Version,out var request)||request==null)return Unavailable("poi_thing_required");
   // Tick polls the task. Reset cancels it through this token source.
   cancel=new();pending=request(cancel.Token);if(pending==null){Reset();return HexText.Text("poi_unavailable");}active=true;return HexText.Text("poi_loading");
  }catch{Reset();return HexText.Text("poi_unavailable");}
 }
 internal static string RequestEstimate()
 {
  if(!Allowed)return HexText.Text("map_unavailable");
  if(!ZalraRia.Cyribex.Crucible.CyribexMischief.TryUse("com.cyribex.hex","Map.Estimate",ZalraRia.Cyribex.Crucible.MischiefCategory.Reveal,HexText.Text("poi_estimate")))return HexText.Text("actions_denied");
  Reset();actor=Player.m_localPlayer;net=ZNet.instance;session=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
  // The estimate constructor throws when the world is not ready, and that lands in the catch here.
  try{estimate=new();active=estimated=true;return HexText.Format("poi_estimating",0,estimate.Total);}catch{Reset();return HexText.Text("poi_estimate_unavailable");}
 }
 internal static string Clear(){Reset();return HexText.Text("poi_cleared");}
 internal static void Tick()
 {
  if(!active)return;
  if(!Allowed||actor!=Player.m_localPlayer||net!=ZNet.instance||session!=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation){Reset();return;}
  if(estimate!=null)
  {
   try
   {
    // Each call advances at most one generator step. The call returns true once every definition
    // has been processed.
    if(estimate.Tick())
    {
     rows=estimate.Read();estimate.Dispose();estimate=null;renderDirty=true;
     Notify(HexText.Format("poi_estimated",rows.Count));
    }
    else if(estimate.Completed>=reportedProgress+50)
    {
     // For example, with 0 reported, progress is announced when Completed reaches 50. It is not
     // announced again until Completed reaches 100.
     reportedProgress=estimate.Completed;
     Notify(HexText.Format("poi_estimating",estimate.Completed,estimate.Total));
    }
   }
   catch{Reset();Notify(HexText.Text("poi_estimate_unavailable"));}
  }
  if(pending?.IsCompleted==true)
  {
   // GetResult rethrows a fault or a cancellation from the task, which turns the message into
   // "poi_unavailable" and clears all state.
   string message;try{rows=HexPoiRows.Select(pending.GetAwaiter().GetResult());renderDirty=true;message=HexText.Format("poi_loaded",rows.Count);}catch{message=HexText.Text("poi_unavailable");Reset();}
   pending=null;cancel?.Dispose();cancel=null;if(MessageHud.instance!=null)MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,message);
  }
  // The markers belong to a Minimap that has been replaced, so they are destroyed and rebuilt on
  // the new one.
  if(map!=null&&map!=Minimap.instance)DestroyMarkers();
  // Draw can return early and leave root null, so it is retried every frame until the overlay
  // exists.
  if(renderDirty||root==null)if(Minimap.instance!=null)Draw(Minimap.instance);
  // The overlay is shown only while the large map is open.
  if(root!=null)root.gameObject.SetActive(Minimap.instance!=null&&Minimap.instance.m_mode==Minimap.MapMode.Large);
 }
 static void Notify(string text){if(MessageHud.instance!=null)MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,text);}
 static void Draw(Minimap current)
 {
  // Nothing is drawn while rows are still loading or being estimated, or when any snapshot or map
  // element is not as expected.
  if(!active||pending!=null||estimate!=null||!Allowed||actor!=Player.m_localPlayer||net!=ZNet.instance||session!=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation||current!=Minimap.instance||current.m_mode!=Minimap.MapMode.Large||current.m_mapImageLarge==null||current.m_pinRootLarge==null||ZalraRia.Cyribex.Crucible.UI.KitCanvas.Font==null)return;
  if(map!=current||root==null){DestroyMarkers();map=current;root=Child(current.m_pinRootLarge,"HexPoiOverlay");root.sizeDelta=Vector2.zero;}
  root.gameObject.SetActive(true);
  for(int index=0;index<rows.Count;index++)
  {
   // Markers are matched to rows by index and created the first time that index is needed.
   var row=rows[index];var p=new Vector3(row.Item2,row.Item3,row.Item4);if(markers.Count<=index)markers.Add(MakeMarker(row,index));var marker=markers[index];bool visible=current.IsPointVisible(p,current.m_mapImageLarge);marker.root.gameObject.SetActive(visible);
   if(visible)
   {
    current.WorldToMapPoint(p,out var x,out var y);marker.root.anchoredPosition=current.MapPointToLocalGuiPos(x,y,current.m_mapImageLarge.uvRect,current.m_mapImageLarge.rectTransform.rect);
    // When localization returns the token unchanged, or in square brackets with the "$" removed,
    // the raw prefab name is shown instead.
    string token=HexPoiRows.Token(row.Item1),label=Localization.instance?.Localize(token)??row.Item1;if(label==token||label=="["+token.TrimStart('$')+"]")label=row.Item1;
    // Estimated rows are always unconfirmed. Non-trader rows count as bosses, and trader rows are
    // confirmed only when they are placed.
    string kind=estimated?"poi_unconfirmed":!HexPoiRows.Trader(row.Item1)?"poi_boss":row.Item5?"poi_confirmed":"poi_candidate";
    // Names appear only when zoomed in beyond the map's threshold for showing names.
    marker.text.text=label+"\n"+HexText.Text(kind);marker.text.gameObject.SetActive(current.LargeZoom<current.m_showNamesZoom);
   }
  }
  renderDirty=false;
 }
 static (RectTransform root,TMPro.TMP_Text text) MakeMarker(System.Tuple<string,float,float,float,bool> row,int index)
 {
  // Non-traders get a combat glyph. Placed traders get commerce, and unplaced traders get
  // frontier, each with its own colour.
  var point=Child(root,"Poi"+index);point.sizeDelta=new Vector2(18,18);var image=point.gameObject.AddComponent<Image>();image.raycastTarget=false;bool trader=HexPoiRows.Trader(row.Item1);image.sprite=ZalraRia.Cyribex.Crucible.UI.KitGlyphSprites.Of(trader?(row.Item5?ZalraRia.Cyribex.Crucible.KitGlyph.Commerce:ZalraRia.Cyribex.Crucible.KitGlyph.Frontier):ZalraRia.Cyribex.Crucible.KitGlyph.Combat);image.color=ZalraRia.Cyribex.Crucible.UI.KitUnity.Colour(!trader?ZalraRia.Cyribex.Crucible.KitMapLayout.Selection:row.Item5?ZalraRia.Cyribex.Crucible.KitMapLayout.Label:ZalraRia.Cyribex.Crucible.UI.KitAppearanceRules.Color(ZalraRia.Cyribex.Crucible.UI.KitColorRole.Informational));
  // The label hangs below the 18-pixel icon, with its top pivot 12 pixels under the icon's centre.
  var text=ZalraRia.Cyribex.Crucible.UI.KitCanvas.Text(point,"Label","",13,image.color,TMPro.TextAlignmentOptions.Top);text.richText=false;text.rectTransform.anchorMin=text.rectTransform.anchorMax=new(.5f,.5f);text.rectTransform.pivot=new(.5f,1);text.rectTransform.anchoredPosition=new(0,-12);text.rectTransform.sizeDelta=new(220,38);return(point,text);
 }
 static RectTransform Child(Transform parent,string name){var value=new GameObject(name,typeof(RectTransform)){layer=parent.gameObject.layer}.transform as RectTransform;value.SetParent(parent,false);value.pivot=value.anchorMin=value.anchorMax=new(.5f,.5f);return value;}
 static void DestroyMarkers(){if(root!=null)ZalraRia.Cyribex.Crucible.UI.KitUnity.Retire(root.gameObject);root=null;map=null;markers.Clear();}
 internal static void Reset(){var scan=estimate;estimate=null;try{scan?.Dispose();}catch{}estimated=renderDirty=false;reportedProgress=0;var source=cancel;cancel=null;try{source?.Cancel();}catch{}finally{source?.Dispose();}
 // The continuation reads the exception of an abandoned task that faulted, so it is observed
 // rather than left unobserved. Each field is detached before it is disposed, and disposal errors
 // are swallowed.
 if(pending!=null)pending.ContinueWith(task=>{_=task.Exception;},CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);pending=null;rows=System.Array.Empty<System.Tuple<string,float,float,float,bool>>();active=false;actor=null;net=null;session=	-1;DestroyMarkers();}
 [HarmonyPatch(typeof(Minimap),"UpdatePins")]
 static class Overlay
 {
  /// <summary>
  /// Draw runs again after the minimap updates its own pins.
  /// </summary>
  static void Postfix(Minimap __instance)=>Draw(__instance);
 }
}
/// <summary>
/// Runs the game's own time-sliced location placement, one definition at a time, on a disabled
/// ZoneSystem copy. It then reports where that copy would put each location.
/// </summary>
internal sealed class HexPoiEstimate:System.IDisposable
{
 /// <summary>
 /// The weak table marks sandbox GameObjects without keeping them alive.
 /// </summary>
 static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnityEngine.GameObject,object> owned=new();
 readonly ZoneSystem live;readonly WorldGenerator generator;readonly World world;readonly AltBiomeWorldData biome;readonly System.Collections.Generic.List<ZoneSystem.ZoneLocation> definitions;readonly ZoneSystem.ZoneLocation[] ordered;readonly int definitionCount;GameObject node;ZoneSystem sandbox;System.Collections.IEnumerator step;int index;bool disposed;readonly System.Diagnostics.Stopwatch lifetime=System.Diagnostics.Stopwatch.StartNew(),slice=new();
 internal int Completed=>index;internal int Total=>ordered.Length;
 [HarmonyPatch]
 static class OwnedLifecycle
 {
  /// <summary>
  /// Targets ZoneSystem's Awake, Start, Update and OnDestroy.
  /// </summary>
  static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods(){foreach(var name in new[]{"Awake","Start","Update","OnDestroy"})yield return AccessTools.DeclaredMethod(typeof(ZoneSystem),name);}
  /// <summary>
  /// Runs first and returns false for owned objects, so the native lifecycle never runs on the
  /// sandbox.
  /// </summary>
  [HarmonyPriority(Priority.First)]static bool Prefix(ZoneSystem __instance)=>!owned.TryGetValue(__instance.gameObject,out _);
 }
 internal HexPoiEstimate()
 {
  // Refuses to start unless the world, biome data and generator are ready, no live generation is
  // running, and there are between 1 and 4096 definitions.
  live=ZoneSystem.instance;generator=WorldGenerator.instance;world=ZNet.World;if(live==null||generator==null||world==null||world.m_biomeData?.IsReady!=true||generator.m_world!=world||live.m_generateLocationsCoroutine!=null||live.m_locations==null||live.m_locations.Count==0||live.m_locations.Count>4096)throw new System.InvalidOperationException("poi_estimate_unavailable");
  // Only enabled definitions with a nonzero quantity are kept, with prioritized ones first.
  definitions=live.m_locations;definitionCount=definitions.Count;biome=world.m_biomeData;ordered=definitions.Where(location=>location!=null&&location.m_enable&&location.m_quantity!=0).OrderByDescending(location=>location.m_prioritized).ToArray();
  // The node is deactivated and registered as owned before the component is added, so the sandbox
  // never starts its native lifecycle. The 0.002 budget limits each slice. A failure disposes the
  // partial state and rethrows.
  try{node=new("HexPoiEstimate");node.SetActive(false);owned.Add(node,new());sandbox=node.AddComponent<ZoneSystem>();sandbox.enabled=false;sandbox.m_timeSlicedGenerationTimeBudget=.002f;}catch{Dispose();throw;}
 }
 internal bool Tick()
 {
  // Any change to the live world or its definitions, or more than 120 seconds spent in total,
  // abandons the estimate by throwing.
  if(disposed||sandbox==null||node==null||node.activeInHierarchy||live!=ZoneSystem.instance||generator!=WorldGenerator.instance||world!=ZNet.World||generator.m_world!=world||world.m_biomeData!=biome||!biome.IsReady||definitions!=live.m_locations||definitions.Count!=definitionCount||live.m_generateLocationsCoroutine!=null||lifetime.Elapsed.TotalSeconds>120)throw new System.InvalidOperationException("poi_estimate_unavailable");
  // UnityEngine.Random.state is saved and restored around each step so that the sandbox's draws do
  // not shift the game's random sequence. An exhausted step moves on to the next definition.
  if(index==ordered.Length)return true;var state=UnityEngine.Random.state;try{slice.Restart();if(step==null)step=sandbox.GenerateLocationsTimeSliced(ordered[index],slice,new());if(!step.MoveNext()){DisposeStep();index++;}}finally{UnityEngine.Random.state=state;}return index==ordered.Length;
 }
 internal System.Collections.Generic.IReadOnlyList<System.Tuple<string,float,float,float,bool>> Read()
 {
  if(disposed||index!=ordered.Length||sandbox==null)throw new System.InvalidOperationException("poi_estimate_unavailable");
  // Item5 is always false here because nothing in the sandbox is placed.
  return HexPoiRows.Select(sandbox.m_locationInstances.Values.Select(location=>System.Tuple.Create(location.m_location?.m_prefabName??"",location.m_position.x,location.m_position.y,location.m_position.z,false)));
 }
 /// <summary>
 /// Disposing the enumerator can also run generator code, so the random state is restored here too.
 /// </summary>
 void DisposeStep(){var value=step;step=null;var state=UnityEngine.Random.state;try{if(value is System.IDisposable disposable)disposable.Dispose();}finally{UnityEngine.Random.state=state;}}
 public void Dispose()
 {
  if(disposed)return;disposed=true;
  try{DisposeStep();}
  finally
  {
   // The node is destroyed only when it has no children. Otherwise only the sandbox component is
   // removed. If ZoneSystem.instance differs afterwards, teardown throws.
   var retained=ZoneSystem.instance;if(node!=null&&node.transform.childCount==0)Object.DestroyImmediate(node);else if(sandbox!=null){Object.DestroyImmediate(sandbox);Debug.LogWarning("Hex estimate retained an inactive owner with external children.");}
   sandbox=null;node=null;if(retained!=ZoneSystem.instance){Debug.LogError("Hex estimate teardown changed the native singleton.");throw new System.InvalidOperationException("poi_estimate_singleton_changed");}
  }
 }
}
