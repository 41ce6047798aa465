/*
 * Lifts the local player up a waterspout and builds the spout's camera-facing cloud wisps and sea
 * foam as one dynamic mesh. WaterspoutRiders captures the local player near the spout's center.
 * Each UpdateLift call then works out a rising, orbiting target velocity, deals impact damage at
 * intervals, and releases the player at height 140, on death or when the spout weakens. Harmony
 * patches reapply that velocity and pose after the game's own motion and animation updates, block
 * primary attacks while lifted, and let other clients see the lift through a synced flag.
 * WaterspoutVisual clears and refills its vertex lists on every Draw, sorts cloud wisps from far
 * to near, and adds foam ribbons in a separate submesh.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace OceanPhenomena;
/// <summary>
/// The class-level attribute aims the Postfix below at Character.UpdateMotion; InstallPatches
/// applies it together with the nested patch classes.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateMotion")]sealed class WaterspoutRiders
{
 /// <summary>
 /// RiseSpeed and OrbitSpeed are per unit of age, with OrbitSpeed in radians; CaptureRadius is
 /// measured horizontally from the spout center.
 /// </summary>
 const float CaptureRadius=10; const float RiseSpeed=10; const float OrbitSpeed=1.8f; const float DamagePerTick=5;
 const float DamageInterval=1; const float LiftAnimationSpeed=2;
 const string LiftAnimationKey="PerfectOceanExperience_WaterspoutLift";
 /// <summary>
 /// The single instance the static patches consult; it is set on capture and cleared by Release
 /// only while it still points at this instance.
 /// </summary>
 static WaterspoutRiders currentLift;
 public bool IsLifting=>lifted;
 Player lifted; ZSyncAnimation animation; ZNetView liftedView; float previousSpeed;
 Vector3 targetVelocity; float caughtAt,nextDamageAt,initialAltitude,initialRadius,initialAngle;
 /// <summary>
 /// These identify the vortex that made the capture, so a call from a different vortex forces a
 /// release before any new capture.
 /// </summary>
 double vortexStart; uint vortexSeed;
 public void UpdateLift(Vector3 center,Vector3 drift,float age,float strength,double start,uint seed)
 {
  Player player=Player.m_localPlayer;
  // Any disqualifying player state, or a spout strength below 0.2, ends the lift and skips the
  // rest of the update.
  if(!player||player.IsDead()||player.GetHealth()<=0||player.IsTeleporting()||player.InCutscene()||
   player.IsDebugFlying()||player.IsAttachedToShip()||player.IsAttached()||strength<0.2f){ Release(); return; }
  // After this release the code falls through to the capture test, so the player can be caught
  // again by the new vortex in the same call.
  if(lifted&&(lifted!=player||vortexStart!=start||vortexSeed!=seed)) Release();
  Vector3 offset=player.transform.position-center;
  if(!lifted)
  {
   float horizontalSqr=offset.x*offset.x+offset.z*offset.z;
   // The capture window runs from 3 below to 9 above the center and out to CaptureRadius
   // horizontally, tested on squared distance; an offset of (6,2,8) gives 100, exactly on the
   // edge, and is still caught.
   if(offset.y<-3||offset.y>9||horizontalSqr>CaptureRadius*CaptureRadius) return;
   ZSyncAnimation zAnim=player.GetZAnim();
   Animator animator=zAnim?zAnim.GetComponentInChildren<Animator>():null;
   // Without an Animator there is no speed to save and restore, so capture is skipped.
   if(!animator) return;
   lifted=player; animation=zAnim; liftedView=player.GetComponent<ZNetView>(); previousSpeed=animator.speed;
   caughtAt=age; nextDamageAt=age+DamageInterval; initialAltitude=offset.y;
   initialRadius=Mathf.Sqrt(horizontalSqr); initialAngle=Mathf.Atan2(offset.z,offset.x);
   vortexStart=start; vortexSeed=seed; currentLift=this; SetNetworkLiftAnimation(true);
  }
  // Example: with held=2 the target height is initialAltitude+20 and the angle has advanced 3.6
  // radians.
  float held=age-caughtAt;
  float height=initialAltitude+held*RiseSpeed;
  // Seed parity picks the spin direction by the same rule as WaterspoutVisual.Draw, so the rider
  // circles the way the drawn spout turns.
  float spin=((seed&1)==0?1:-1);
  float angle=initialAngle+spin*held*OrbitSpeed;
  Vector3 radial=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
  // The radial vector turned a quarter turn in the XZ plane, flipped by spin, so it points the way
  // the angle is advancing.
  Vector3 tangent=new Vector3(-radial.z,0,radial.x)*spin;
  // The player is released below the 150 top and flung outward and along the orbit, still carried
  // by the drift.
  if(height>=140){ Release(); player.SetVelocity(drift+tangent*12+radial*4+Vector3.up*3); return; }
  if(age>=nextDamageAt)
  {
   // Rescheduling from the current age rather than adding to the old deadline means a long frame
   // causes no burst of catch-up damage.
   nextDamageAt=age+DamageInterval;
   player.ApplyDamage(new HitData(){m_point=player.GetCenterPoint(),m_hitType=HitData.HitType.Impact,
    m_staggerMultiplier=0,m_damage={m_damage=DamagePerTick}},true,false,HitData.DamageModifier.Normal);
   if(player.GetHealth()<=0){ Release(); return; }
  }
  // The path eases from the capture geometry to the funnel geometry over two units of held time;
  // at held=1 the radius is halfway between initialRadius and half the funnel radius.
  float blend=Mathf.Clamp01(held*0.5f);
  // Example: at height 75 the funnel radius is 5.8+13·0.707+8.5·0.25 ≈ 17.1, so the target radius
  // heads toward about 8.6.
  float flowRadius=Mathf.Lerp(initialRadius,WaterspoutVisual.FunnelRadius(Mathf.Max(0,height))*0.5f,blend);
  // The phase is worked out the same way as in Draw, so the rider follows the drawn funnel's
  // wobble.
  float phase=OceanGlow.UnitHash(seed)*11;
  Vector3 centerline=Vector3.Lerp(Vector3.up*height,
   WaterspoutVisual.FunnelAxis(height,age,phase),blend);
  Vector3 position=center+radial*flowRadius+centerline;
  Vector3 circulation=tangent*(flowRadius*OrbitSpeed);
  Vector3 ascent=Vector3.up*RiseSpeed;
  // A spring of gain 4, capped at 16, pulls toward the target point: 2 units off gives 8, and 5
  // units off gives 20, clamped to 16.
  Vector3 correction=Vector3.ClampMagnitude((position-player.transform.position)*4,16);
  targetVelocity=drift+ascent+circulation+correction;
  ApplyPoseAndVelocity();
 }
 /// <summary>
 /// Repeated calls do nothing further, because each step checks for the state it tears down.
 /// </summary>
 public void Release()
 {
  // The network flag is cleared first because the write needs liftedView, which is nulled below.
  SetNetworkLiftAnimation(false);
  // inWater goes back to the player's real swimming state instead of the forced true.
  if(animation){ animation.SetSpeed(previousSpeed); animation.SetBool(InWater,lifted&&lifted.IsSwimming()&&!lifted.IsOnGround()); }
  if(currentLift==this) currentLift=null;
  animation=null; liftedView=null; lifted=null;
 }
 void SetNetworkLiftAnimation(bool enabled)
 {
  // Only the owner of the view writes the ZDO flag; other clients read it in AnimationSpeed.
  if(liftedView&&liftedView.IsValid()&&liftedView.IsOwner()) liftedView.GetZDO().Set(LiftAnimationKey,enabled);
 }
 static readonly int InWater=Animator.StringToHash("inWater"); static readonly int OnGround=Animator.StringToHash("onGround");
 static readonly int Falling=Animator.StringToHash("falling"); static readonly int Forward=Animator.StringToHash("forward_speed");
 static readonly int Sideways=Animator.StringToHash("sideway_speed"); static readonly int Turning=Animator.StringToHash("turn_speed");
 /// <summary>
 /// Used both by UpdateLift and by the UpdateMotion postfix, so the game's own motion code cannot
 /// replace the lift velocity or pose within a frame.
 /// </summary>
 void ApplyPoseAndVelocity()
 {
  lifted.SetVelocity(targetVelocity);
  animation.SetBool(InWater,true);
  animation.SetBool(OnGround,false); animation.SetBool(Falling,false);
  animation.SetFloat(Forward,0); animation.SetFloat(Sideways,0); animation.SetFloat(Turning,0);
  animation.SetSpeed(LiftAnimationSpeed);
 }
 static void Postfix(Character __instance)
 {
  // Runs after UpdateMotion for every character but acts only on the lifted one; the animation
  // check skips a lift that has been released.
  if(currentLift!=null&&currentLift.lifted==__instance&&currentLift.animation) currentLift.ApplyPoseAndVelocity();
 }
 public static void InstallPatches(Harmony harmony)
 {
  harmony.PatchAll(typeof(WaterspoutRiders));
  harmony.PatchAll(typeof(AnimationSpeed)); harmony.PatchAll(typeof(AttackInput));
  harmony.PatchAll(typeof(AttackStart)); harmony.PatchAll(typeof(AttackHit));
 }
 [HarmonyPatch] static class AnimationSpeed
 {
  static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
  { yield return typeof(CharacterAnimEvent).GetMethod("CustomFixedUpdate"); yield return typeof(CharacterAnimEvent).GetMethod("Speed"); }
  static void Postfix(Character ___m_character,Animator ___m_animator,ZNetView ___m_nview)
  {
   if(!___m_animator||___m_character is not Player player) return;
   // The owner knows its lift state locally; observers read the flag synced through the ZDO.
   if(player==Player.m_localPlayer?IsLifted(player):
     ___m_nview&&___m_nview.IsValid()&&___m_nview.GetZDO().GetBool(LiftAnimationKey,false))
    ___m_animator.speed=LiftAnimationSpeed;
  }
 }
 [HarmonyPatch(typeof(Player),nameof(Player.SetControls))] static class AttackInput
 { static void Prefix(Player __instance,ref bool attack,ref bool attackHold){ if(IsLifted(__instance)){ attack=false; attackHold=false; } } }
 [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.StartAttack))] static class AttackStart
 { static bool Prefix(Humanoid __instance,bool secondaryAttack)=>secondaryAttack||!IsLifted(__instance); }
 [HarmonyPatch(typeof(Humanoid),"OnAttackTrigger")] static class AttackHit
 { static bool Prefix(Humanoid __instance,bool ___m_currentAttackIsSecondary)=>___m_currentAttackIsSecondary||!IsLifted(__instance); }
 static bool IsLifted(Character character)=>currentLift!=null&&currentLift.lifted==character;
}

/// <summary>
/// Owns a GameObject, a mesh, materials and textures, and Dispose destroys them.
/// </summary>
sealed class WaterspoutVisual:IDisposable
{
 const int TextureSize=64;
 internal const float FunnelHeight=150;
 readonly GameObject root;
 readonly Mesh mesh;
 readonly Material material, foamMaterial, fallbackMistMaterial;
 readonly Texture2D texture, foamTexture;
 readonly WaterspoutMist mist;
 readonly WaterspoutFlyingObjects fishShoal,flyingDebris;
 WaterVolume water;
 Vector3 right,up,forward;
 /// <summary>
 /// The capacities are set ahead of time, and the lists are cleared and reused on every Draw.
 /// </summary>
 readonly List<Vector3> vertices=new(3900);
 readonly List<Vector2> uvs=new(3900);
 readonly List<Color32> colors=new(3900);
 readonly List<int> indices=new(3100); readonly List<int> foamIndices=new(2600);
 readonly List<Wisp> wisps=new(128*4);
 /// <summary>
 /// Depth is the point's projection on the camera's forward axis and is used to sort wisps from
 /// back to front.
 /// </summary>
 struct Wisp { public Vector3 Point; public float Width,Height,Angle,Depth; public Color Color; }
 public WaterspoutVisual(Shader shader)
 {
  // The root is hidden and survives scene loads; it stays inactive until the first Draw.
  root=new("Ocean Phenomena - Waterspout"); root.hideFlags=HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(root);
  root.SetActive(false);
  fishShoal=new(root.transform,false);
  flyingDebris=new(root.transform,true);
  texture=CreateMistTexture();
  foamTexture=CreateFoamTexture();
  // Within the transparent queue, foam (3090) draws before the fallback mist (3105), which draws
  // before the wisps (3110).
  material=new(shader){mainTexture=texture,renderQueue=3110};
  foamMaterial=new(shader){mainTexture=foamTexture,renderQueue=3090};
  fallbackMistMaterial=new(shader){mainTexture=texture,renderQueue=3105};
  mist=new(root.transform,fallbackMistMaterial);
  mesh=new();mesh.name="Waterspout mist";mesh.MarkDynamic();
  root.AddComponent<MeshFilter>().sharedMesh=mesh;
  MeshRenderer renderer=root.AddComponent<MeshRenderer>();
  // Material slot 0 is foam and slot 1 is wisps, matching the submesh order set in Draw.
  renderer.sharedMaterials=new[]{foamMaterial,material};
  renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
  renderer.lightProbeUsage=LightProbeUsage.Off;renderer.reflectionProbeUsage=ReflectionProbeUsage.Off;
 }
 public void Draw(Vector3 position,Vector3 velocity,float seaLevel,float age,float strength,uint seed,bool night)
 {
  Camera camera=Camera.main; if(!camera){Hide();return;}
  position.y=seaLevel;
  float surface=Floating.GetWaterLevel(position,ref water);
  // When the sampled surface is more than 8 below sea level, the spout stays at sea level.
  if(surface>seaLevel-8) position.y=surface;
  root.transform.position=position;
  // The camera axes are cached to orient the billboards and to compute wisp depth.
  right=camera.transform.right; up=camera.transform.up; forward=camera.transform.forward;
  vertices.Clear(); uvs.Clear(); colors.Clear(); indices.Clear(); foamIndices.Clear(); wisps.Clear();
  float phase=OceanGlow.UnitHash(seed)*11;
  float spin=(seed&1)==0?1:-1;
  root.SetActive(true);
  mist.Draw(camera.transform.position-position,age,strength,phase,spin);
  DrawCloudDeck(age,strength,phase,spin,night);
  // Sorting from far to near lets alpha blending draw the back wisps first.
  wisps.Sort((first,second)=>second.Depth.CompareTo(first.Depth));
  foreach(Wisp wisp in wisps) AddWisp(wisp);
  DrawFoam(position,velocity,seaLevel,age,strength,phase,spin);
  fishShoal.Draw(age,strength,phase,spin,seed);
  // A different seed keeps the debris from copying the fish pattern.
  flyingDebris.Draw(age,strength,phase,spin,seed^0xa341316cu);
  mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0,uvs); mesh.SetColors(colors);
  // Foam triangles go to submesh 0 and wisps to submesh 1; both use vertices relative to the root.
  mesh.subMeshCount=2; mesh.SetTriangles(foamIndices,0,false); mesh.SetTriangles(indices,1,false);
  // Bounds are recomputed so culling matches the new geometry.
  mesh.RecalculateBounds();
 }
 void DrawCloudDeck(float age,float strength,float phase,float spin,bool night)
 {
  Color dark=night?new Color(.16f,.20f,.28f):new Color(.22f,.27f,.31f);
  Color bright=night?new Color(.33f,.40f,.49f):new Color(.49f,.56f,.61f);
  Vector3 top=FunnelAxis(147,age,phase);
  const int rings=36;
  for(uint ring=0;ring<rings;ring++)
  {
   float fraction=OceanGlow.UnitHash(ring^0xe120fc15u);
   float theta=ring*2.39996323f+phase+spin*age*(.12f+.06f*fraction);
   // Square-root spacing spreads the rings over the disc: ring 0 sits at about radius 10.2 and
   // ring 35 at about 48.7.
   float radius=Mathf.Lerp(5,49,Mathf.Sqrt((ring+.5f)/rings));
   Vector3 point=top+new Vector3(Mathf.Cos(theta)*radius*1.18f,(fraction-.33f)*14,
    Mathf.Sin(theta)*radius*.83f);
   // Fading starts at radius 28, so the outermost ring, near 48.7, keeps about 0.39 of its
   // opacity.
   float outerFade=1f-Mathf.InverseLerp(28,62,radius);
   QueueWisp(point,9.5f+11.5f*fraction,4.5f+4.1f*fraction,(fraction-.5f)*.45f,
    Color.Lerp(dark,bright,fraction),strength*outerFade*(.29f+.18f*fraction));
  }
 }
 internal static Vector3 FunnelAxis(float altitude,float age,float phase)
 {
  // The offset grows with altitude, so the base sits on the center and the top leans up to 10.5 in
  // x and 8 in z.
  float fraction=altitude/FunnelHeight;
  return new Vector3(Mathf.Sin(fraction*2.7f+phase+age*.33f)*(fraction*10.5f),altitude,
   Mathf.Cos(fraction*2.2f+phase+age*.28f)*(fraction*8));
 }
 internal static float FunnelRadius(float altitude)
 {
  float fraction=altitude/FunnelHeight;
  // The radius runs from 5.8 at sea level to 27.3 at FunnelHeight.
  return 5.8f+13*Mathf.Sqrt(fraction)+8.5f*fraction*fraction;
 }
 void DrawFoam(Vector3 position,Vector3 velocity,float seaLevel,float age,float strength,float phase,float spin)
 {
  DrawFoamBand(position,velocity,seaLevel,age,strength,phase,spin,0,true);
  // One closed ring, then three spiral arms spaced 2.09 radians apart.
  for(int arm=0;arm<3;arm++) DrawFoamBand(position,velocity,seaLevel,age,strength,phase,spin,arm,false);
 }
 void DrawFoamBand(Vector3 position,Vector3 velocity,float seaLevel,float age,float strength,float phase,float spin,int arm,bool ring)
 {
  const int samples=64,ribbonSamples=50;
  int samplesPerTurn=ring?samples:ribbonSamples;
  float armOffset=arm*2.09f; int previous=-1;
  // Arm brightness holds at 1 until age 12, then falls to 0.38 by age 40.
  float sweep=1-.62f*Mathf.InverseLerp(12,40,age);
  for(int i=0;i<=samplesPerTurn;i++)
  {
   float fraction=i/(float)samplesPerTurn;
   float angle=ring?phase+spin*age*2.9f+fraction*2*Mathf.PI:
    phase+armOffset+spin*(age*(1.35f+arm*.11f)-fraction*(4.8f+arm*.55f));
   Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
   float noise=Mathf.PerlinNoise(7.2f+outward.x*2.3f+arm*5,8.3f+outward.z*2.3f+age*.17f);
   float center=ring?8.8f+2.6f*(noise-.5f):8.3f+(21.0f+2.7f*arm)*Mathf.Pow(fraction,1.22f)+3.4f*(noise-.5f);
   float halfWidth=(ring?2.7f:Mathf.Lerp(2.65f,1.5f,fraction))*(.68f+.65f*noise);
   // Arms trail against the velocity, more strongly toward their outer end, with the age factor
   // capped at 13.
   Vector3 reference=ring?position:position-velocity*(Mathf.Min(age,13)*fraction*fraction);
   Vector3 inner=reference+outward*(center-halfWidth);
   Vector3 stroke=reference+outward*center;
   Vector3 outside=reference+outward*(center+halfWidth);
   // A sample off the water breaks the strip: resetting previous stops any triangles from bridging
   // the gap.
   if(!PlaceFoam(ref inner,seaLevel)||!PlaceFoam(ref stroke,seaLevel)||!PlaceFoam(ref outside,seaLevel))
   { previous=-1; continue; }
   // The ring's opacity is constant, while the arms taper to zero at both ends through the sine.
   float envelope=ring?.64f:Mathf.Sin(fraction*Mathf.PI)*sweep*(.57f-fraction*.24f);
   float breakup=Mathf.PerlinNoise(18+fraction*14+arm*3,phase+age*.34f);
   float broken=ring?Mathf.Lerp(.38f,1,Mathf.InverseLerp(.2f,.76f,noise)):
    Mathf.SmoothStep(0,1,Mathf.InverseLerp(.36f,.68f,breakup));
   Color color=new Color(.76f,.84f,.85f,envelope*strength*broken);
   int current=vertices.Count;
   vertices.Add(inner-position); vertices.Add(stroke-position); vertices.Add(outside-position);
   float coordinate=ring?fraction*5-age*.38f*spin:fraction*4.5f+age*.62f+arm*.31f;
   // u runs along the strip and v across it, from 0 at the inner edge to 1 at the outer edge.
   uvs.Add(new Vector2(coordinate,0)); uvs.Add(new Vector2(coordinate,.5f)); uvs.Add(new Vector2(coordinate,1));
   colors.Add(color);colors.Add(color);colors.Add(color);
   // Each pair of samples forms two quads: inner to stroke, and stroke to outside.
   if(previous>=0) for(int segment=0;segment<2;segment++)
   {
    foamIndices.Add(previous+segment);foamIndices.Add(current+segment);foamIndices.Add(current+segment+1);
    foamIndices.Add(previous+segment);foamIndices.Add(current+segment+1);foamIndices.Add(previous+segment+1);
   }
   previous=current;
  }
 }
 bool PlaceFoam(ref Vector3 point,float seaLevel)
 {
  point.y=seaLevel;
  float surface=Floating.GetWaterLevel(point,ref water);
  // A surface more than 8 below sea level counts as no water at this point.
  if(surface<seaLevel-8)return false;
  point.y=surface+.13f;
  return true;
 }
 void QueueWisp(Vector3 point,float width,float height,float angle,Color color,float opacity)
 {
  color.a=Mathf.Clamp01(opacity);
  // Depth uses root-local points, which leaves the sort order unchanged because the camera offset
  // is the same for every wisp.
  wisps.Add(new Wisp{Point=point,Width=width,Height=height,Angle=angle,Color=color,Depth=Vector3.Dot(point,forward)});
 }
 void AddWisp(Wisp wisp)
 {
  float cos=Mathf.Cos(wisp.Angle),sin=Mathf.Sin(wisp.Angle);
  // The quad is rotated within the camera plane by the wisp's angle.
  Vector3 wide=(right*cos+up*sin)*wisp.Width,tall=(up*cos-right*sin)*wisp.Height,center=wisp.Point;
  int first=vertices.Count;
  vertices.Add(center-wide-tall);vertices.Add(center+wide-tall);vertices.Add(center+wide+tall);vertices.Add(center-wide+tall);
  uvs.Add(new Vector2(0,0));uvs.Add(new Vector2(1,0));uvs.Add(new Vector2(1,1));uvs.Add(new Vector2(0,1));
  Color32 color=wisp.Color;for(int i=0;i<4;i++)colors.Add(color);
  indices.Add(first);indices.Add(first+1);indices.Add(first+2);indices.Add(first);indices.Add(first+2);indices.Add(first+3);
 }
 internal static Texture2D CreateMistTexture()
 {
  var result=new Texture2D(TextureSize,TextureSize,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp,
   filterMode=FilterMode.Bilinear};
  Color32[] pixels=new Color32[TextureSize*TextureSize];
  for(int y=0;y<TextureSize;y++)for(int x=0;x<TextureSize;x++)
  {
   float v=y/(float)(TextureSize-1),u=x/(float)(TextureSize-1);
   float dy=2*v-1,dx=2*u-1;
   // Falls off from 1 at the texture center to 0 on the inscribed circle, so the corners are
   // transparent.
   float radial=Mathf.Clamp01(1-dy*dy-dx*dx);
   float filament=.62f*Mathf.PerlinNoise(8.6f+v*4.4f,5.8f+u*5.7f)+
    .38f*Mathf.PerlinNoise(22.4f+v*12,13.2f+u*14);
   float alpha=radial*radial*Mathf.SmoothStep(.22f,1f,filament);
   pixels[y*TextureSize+x]=new Color32(255,255,255,(byte)(alpha*255));
  }
  // Applying with makeNoLongerReadable frees the CPU copy of the pixels.
  result.SetPixels32(pixels);result.Apply(false,true);return result;
 }
 internal static Texture2D CreateFoamTexture()
 {
  var result=new Texture2D(128,TextureSize,TextureFormat.RGBA32,false){wrapModeU=TextureWrapMode.Repeat,
   wrapModeV=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
  var pixels=new Color32[128*TextureSize];
  for(int y=0;y<TextureSize;y++)for(int x=0;x<128;x++)
  {
   float along=y/63f;
   // x maps onto a full circle, so the noise matches at both ends and repeats without a seam along
   // U.
   float circle=x/127f*2*Mathf.PI;
   float cos=Mathf.Cos(circle),sin=Mathf.Sin(circle);
   float coarse=Mathf.PerlinNoise(8+cos*1.3f,7+sin*1.3f+along*9);
   float detail=Mathf.PerlinNoise(22+cos*2.6f,20+sin*2.6f+along*21+coarse);
   float frayed=Mathf.PerlinNoise(30+cos*6,13+sin*6+along*29);
   // Alpha fades to zero at both long edges, reaching full strength about 0.22 in from each.
   float span=Mathf.SmoothStep(0,1,Mathf.Clamp01(Mathf.Min(along,1-along)*4.6f));
   float lace=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.31f,.72f,coarse*.46f+detail*.43f+frayed*.11f));
   pixels[y*128+x]=new Color32(255,255,255,(byte)(span*lace*255));
  }
  result.SetPixels32(pixels);result.Apply(false,true);return result;
 }
 public void Hide()
 {
  root.SetActive(false);
  fishShoal.Hide();
  flyingDebris.Hide();
  // Clears the cached water volume so the next Draw samples it afresh.
  water=null;
 }
 public void Dispose()
 {
  // The root's children and components go with it, while the standalone assets are destroyed one
  // by one.
  UnityEngine.Object.Destroy(root);UnityEngine.Object.Destroy(mesh);UnityEngine.Object.Destroy(material);UnityEngine.Object.Destroy(texture);
  UnityEngine.Object.Destroy(foamMaterial);UnityEngine.Object.Destroy(foamTexture);
  mist.Dispose();UnityEngine.Object.Destroy(fallbackMistMaterial);
 }
}
