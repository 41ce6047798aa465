/*
 * Builds one mesh per frame for a patch of poisoned sea: tinted haze puffs, rising bubbles and
 * flat popping ripples, each in its own submesh with a generated texture and material. Draw is the
 * per-frame entry point. It clears the shared vertex, UV, color and per-submesh index lists and
 * records the camera's horizontal offset from the center. DrawMist and DrawBubbles then append
 * geometry through Quad and SoftPuff, and Draw uploads it. Seeded hashes fix the layout, so only
 * age animates it, and water heights are cached in a frame-stamped grid under the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace OceanPhenomena {
internal sealed class PoisonWaterVisual:IDisposable {
/// <summary>
/// The wave grid has 97 samples 2 m apart, centered on index 48, so it covers 96 m either side of
/// the camera before SampleWave clamps to its edge.
/// </summary>
const int Mist=0,Ripple=1,Bubble=2,WaterGrid=97;const float WaterStep=2f;
struct Puff { public Vector3 Position;public Vector2 Size;public Color Color;public float Depth;public bool Detailed; }
readonly GameObject root;readonly Mesh mesh;WaterVolume water;int waveFrame;Vector3 waveOrigin,eyeOffset;
readonly Material[] materials=new Material[3];readonly Texture2D[] textures=new Texture2D[3];
readonly List<Vector3> vertices=new List<Vector3>(4300);readonly List<Vector2> uv=new List<Vector2>(4300);readonly List<Color32> colors=new List<Color32>(4300);
readonly List<int>[] triangles={new List<int>(260*60),new List<int>(25*6),new List<int>(250)};
readonly List<Puff> mist=new List<Puff>(320);
/// <summary>
/// waveSamples holds the frame number each height was fetched in. Its zero start never matches,
/// because Draw raises waveFrame to 1 before any lookup.
/// </summary>
readonly float[] waveHeights=new float[WaterGrid*WaterGrid];readonly int[] waveSamples=new int[WaterGrid*WaterGrid];
public PoisonWaterVisual(Shader shader) {
	// The object starts inactive and is shown only once Draw has produced vertices.
	root=new GameObject("PerfectOceanExperience - Poison Water");root.hideFlags=HideFlags.HideAndDontSave;UnityEngine.Object.DontDestroyOnLoad(root);root.SetActive(false);
	mesh=new Mesh{name="Poison water haze and bubbles"};mesh.MarkDynamic();root.AddComponent<MeshFilter>().sharedMesh=mesh;
	var renderer=root.AddComponent<MeshRenderer>();
	for(int type=0;type<materials.Length;type++){
		// Render queues come out as 3106 for mist, 3096 for ripples and 3097 for bubbles, so the
		// haze draws after both.
		textures[type]=MakeTexture(type);materials[type]=new Material(shader){mainTexture=textures[type],renderQueue=type==Mist?3106:3095+type};
	}
	renderer.sharedMaterials=materials;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
	renderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;renderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
}
public void Draw(Vector3 center,Vector3 axis,float seaLevel,float age,float strength,uint seed) {
	// Hide also drops the cached water volume, so the next visible frame looks it up again.
	Camera camera=Camera.main;if(!camera||strength<=0f){Hide();return;}
	center.y=seaLevel;root.transform.position=center;vertices.Clear();uv.Clear();colors.Clear();mist.Clear();foreach(var t in triangles){t.Clear();}
	Vector3 side=Vector3.Cross(Vector3.up,axis);Vector3 right=camera.transform.right,up=camera.transform.up;
	// eyeOffset is the camera's flat offset from the center, and waveOrigin sits at sea level
	// under the camera. Raising waveFrame invalidates every cached wave height.
	eyeOffset=camera.transform.position-center;eyeOffset.y=0f;waveOrigin=center+eyeOffset;waveFrame++;
	DrawMist(center,axis,side,camera.transform,age,strength,seed);DrawBubbles(center,side,right,up,age,strength,seed);
	mesh.Clear();mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetColors(colors);mesh.subMeshCount=triangles.Length;
	// Bounds are skipped per submesh and recomputed once over all vertices.
	for(int i=0;i<triangles.Length;i++){mesh.SetTriangles(triangles[i],i,false);}mesh.RecalculateBounds();root.SetActive(vertices.Count>0);
}
void DrawMist(Vector3 center,Vector3 axis,Vector3 side,Transform camera,float age,float strength,uint seed){
	bool night=EnvMan.IsNight();Color dark=night?new Color(.23f,.40f,.24f):new Color(.34f,.53f,.26f),light=night?new Color(.42f,.61f,.37f):new Color(.54f,.69f,.40f);
	for(uint i=0;i<196;i++){
		// The sunflower spiral uses a square-root radius so puffs cover the 286 m disk evenly. For
		// example, i=0 sits at about 14 m and i=195 at about 286 m.
		float h=OceanGlow.UnitHash(Key(seed,i)),distance=Mathf.Sqrt((i+.5f)/196f)*286f,angle=i*2.399963f+h*.13f;
		Vector3 point=axis*(Mathf.Cos(angle)*distance+5f*Mathf.Sin(age*.12f+h*13f))+side*(Mathf.Sin(angle)*distance);
		// Large puffs are invisible within 45 m of the camera and fully visible beyond 96 m.
		float fade=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(45f,96f,(point-eyeOffset).magnitude));point.y=7f+8f*h;
		Color color=Color.Lerp(dark,light,h);color.a=strength*fade*(.33f+.16f*h);
		mist.Add(new Puff{Position=point,Size=new Vector2(34f+22f*h,4.8f+7f*h),Color=color,Depth=Vector3.Dot(point,camera.forward)});
	}
	// The grid is 13 by 13 cells of 12 m around the camera. These low, small puffs fade in within
	// 86 m of the camera, where the large ones fade out.
	int cx=Mathf.FloorToInt(eyeOffset.x/12f),cz=Mathf.FloorToInt(eyeOffset.z/12f);
	for(int zz=cz-6;zz<=cz+6;zz++){
		for(int xx=cx-6;xx<=cx+6;xx++){
			uint cell=CellKey(seed,xx,zz);float h=OceanGlow.UnitHash(cell),breath=Mathf.Sin(age*.16f+19f*h);
			Vector3 point=new Vector3((xx+h)*12f,0f,(zz+OceanGlow.UnitHash(cell^2246822507u))*12f);
			point+=axis*(2.7f*breath);
			// Detailed puffs fade out between 272 m and 306 m from the center, matching the outer
			// edge of the large puffs.
			float intensity=1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(272f,306f,point.magnitude));
			float near=1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(46f,86f,(point-eyeOffset).magnitude));
			if(intensity*near<=.01f){continue;}
			point.y=1.9f+3.6f*h+.48f*breath;
			Color color=Color.Lerp(dark,light,h);color.a=strength*intensity*near*(.40f+.19f*h);
			mist.Add(new Puff{Position=point,Size=new Vector2(9.5f+6.5f*h,2.1f+2.05f*h),Color=color,Depth=Vector3.Dot(point,camera.forward),Detailed=true});
		}
	}
	// Sorting by descending depth draws the farthest puffs first, which alpha blending needs.
	mist.Sort(delegate(Puff a,Puff b){return b.Depth.CompareTo(a.Depth);});
	foreach(Puff p in mist){if(p.Detailed){SoftPuff(p,camera.position-center,camera.right,camera.up,camera.forward);}else if(p.Color.a>.006f){Quad(p.Position,camera.right*p.Size.x,camera.up*p.Size.y,p.Color,Mist);}}
}
void SoftPuff(Puff puff,Vector3 eye,Vector3 right,Vector3 up,Vector3 forward){
	List<int> output=triangles[Mist];
	for(int z=0;z<5;z++){
		for(int x=0;x<7;x++){
			// The 7 by 5 vertex grid spans twice Size in each direction, facing the camera.
			float u=x/6f,v=z/4f;Vector3 point=puff.Position+right*((2f*u-1f)*puff.Size.x)+up*((2f*v-1f)*puff.Size.y);
			// Vertices less than 0.37 m above the local wave surface vanish, so haze never shows
			// under a crest.
			float clearance=point.y-SampleWave(point-eyeOffset),waveFade=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.37f,1.9f,clearance));
			// Parts closer than 0.65 m in front of the camera plane are cleared, so the camera can
			// pass through a puff.
			float depth=Vector3.Dot(point-eye,forward),veil=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.65f,3.5f,depth));
			Color color=puff.Color;color.a*=waveFade*veil;int first=vertices.Count;vertices.Add(point);uv.Add(new Vector2(u,v));colors.Add(color);
			if(z==0||x==0){continue;}
			// With rows 7 vertices wide, a, b and c are the previous-row-previous-column,
			// previous-row and previous-column corners of the current vertex. Vertices are still
			// added when a cell is skipped, so these offsets stay valid.
			int a=first-8,b=first-7,c=first-1;
			// Cells whose corners are all transparent are skipped.
			if((colors[a].a|colors[b].a|colors[c].a|colors[first].a)==0){continue;}
			output.Add(a);output.Add(b);output.Add(first);output.Add(a);output.Add(first);output.Add(c);
		}
	}
}
float SampleWave(Vector3 point){
	// Clamping to 95.999 keeps ix+1 inside the grid. For example, 3 m east gives 1.5+48=49.5,
	// which blends samples 49 and 50 equally.
	float x=Mathf.Clamp(point.x/WaterStep+48f,0f,WaterGrid-1.001f),z=Mathf.Clamp(point.z/WaterStep+48f,0f,WaterGrid-1.001f);
	int ix=Mathf.FloorToInt(x),iz=Mathf.FloorToInt(z);
	return Mathf.Lerp(Mathf.Lerp(WaveAt(ix,iz),WaveAt(ix+1,iz),x-ix),Mathf.Lerp(WaveAt(ix,iz+1),WaveAt(ix+1,iz+1),x-ix),z-iz);
}
// Sampling every nearby vertex would duplicate WaterVolume queries; a shared grid caches them once per frame.
float WaveAt(int column,int row){
	int index=row*WaterGrid+column;
	if(waveSamples[index]!=waveFrame){
		float level=Floating.GetWaterLevel(waveOrigin+new Vector3((column-48)*WaterStep,0f,(row-48)*WaterStep),ref water);
		// Heights are stored relative to sea level. A level more than 8 m below is treated as no
		// water and stored as 0.
		waveHeights[index]=level>waveOrigin.y-8f?level-waveOrigin.y:0f;waveSamples[index]=waveFrame;
	}
	return waveHeights[index];
}
void DrawBubbles(Vector3 center,Vector3 side,Vector3 right,Vector3 up,float age,float strength,uint seed){
	int cx=Mathf.FloorToInt(eyeOffset.x/15f),cz=Mathf.FloorToInt(eyeOffset.z/15f);
	for(int zz=cz-3;zz<=cz+3;zz++){
		for(int xx=cx-3;xx<=cx+3;xx++){
			// The seed is mixed with a constant so bubble cells do not line up with the mist
			// cells.
			uint cell=CellKey(seed^0xc2b2ae35U,xx,zz);float h=OceanGlow.UnitHash(cell);
			Vector3 local=new Vector3((xx+h)*15f,0f,(zz+OceanGlow.UnitHash(cell^0x27d4eb2fU))*15f);
			// Cells more than 300 m from the center or more than 52 m from the camera are skipped
			// before the water query.
			if(local.sqrMagnitude>90000f||(local-eyeOffset).sqrMagnitude>52f*52f){continue;}float level=Floating.GetWaterLevel(center+local,ref water);
			// Each cell's three lanes share one looping phase, and the cell's own hash offsets it.
			if(level<center.y-8f){continue;}local.y=level-center.y+.08f;float cycle=Mathf.Repeat(age*(.16f+.13f*h)+OceanGlow.UnitHash(cell^0x85ebca6bU),1f);
			for(int lane=0;lane<3;lane++){
				// In each cycle, a lane rises as a bubble until 0.42, pops as a ripple until 0.65,
				// and is absent after that. For example, cycle 0.6 puts lane 2 at 0.81, so it is
				// skipped.
				float life=Mathf.Repeat(cycle+lane*.105f,1f);if(life>=.65f){continue;}float t=Mathf.Clamp01(life/.42f);Vector3 point=local+side*((lane-1)*(.43f+h*.46f));
				if(life<.42f){
					point.y+=Mathf.Lerp(-.24f,.68f+h*.32f,t);float size=.13f+.13f*h+.09f*lane;
					// The sine keeps alpha at zero at the start and end of the rise.
					Color color=new Color(.68f,.70f,.36f,strength*Mathf.Sin(t*Mathf.PI)*.78f);Quad(point,right*size,up*size,color,Bubble);
				} else {
					float pop=Mathf.InverseLerp(.42f,.65f,life),scale=.24f+pop*(.82f+.56f*h);
					// Ripples lie flat on world X and Z instead of facing the camera. They grow
					// from 0.24 while fading to zero.
					Color burst=new Color(.64f,.65f,.39f,strength*(1f-pop)*.55f);Quad(point,Vector3.right*scale,Vector3.forward*scale,burst,Ripple);
				}
			}
		}
	}
}
/// <summary>
/// The uint casts let negative cell coordinates wrap instead of failing.
/// </summary>
static uint Key(uint seed,uint index){return seed^((index+1u)*2654435769u);}static uint CellKey(uint seed,int x,int z){return seed^((uint)x*0x9e3779b9U)^((uint)z*0x85ebca6bU);}
/// <summary>
/// x and y are half-extents, so the quad is centered on point.
/// </summary>
void Quad(Vector3 point,Vector3 x,Vector3 y,Color32 color,int material){
	int first=vertices.Count;vertices.Add(point-x-y);vertices.Add(point+x-y);vertices.Add(point+x+y);vertices.Add(point-x+y);
	uv.Add(new Vector2(0f,0f));uv.Add(new Vector2(1f,0f));uv.Add(new Vector2(1f,1f));uv.Add(new Vector2(0f,1f));
	for(int i=0;i<4;i++){colors.Add(color);}List<int> output=triangles[material];output.Add(first);output.Add(first+1);output.Add(first+2);output.Add(first);output.Add(first+2);output.Add(first+3);
}
static Texture2D MakeTexture(int kind){
	Texture2D texture=new Texture2D(64,64,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};Color32[] pixels=new Color32[64*64];
	for(int x=0;x<64;x++){for(int y=0;y<64;y++){
		float u=y*2f/63f-1f,v=x*2f/63f-1f,radius=Mathf.Sqrt(u*u+v*v),value;
		// Soft edges with a low-order Perlin mottling for the mist; rings for ripples and bubbles.
		if(kind==Mist){value=Mathf.Clamp01(1f-radius*radius);value*=value*(.49f+.45f*Mathf.PerlinNoise(8f+u*2.7f,14f+v*3.2f));}
		else{float edge=Mathf.Clamp01(1f-Mathf.Abs(radius-.74f)/(kind==Ripple?.16f:.19f));value=edge*edge*(kind==Ripple?.84f:Mathf.Clamp01(.69f+v*.48f));}
		// Pixels are white, with the shape held in alpha, so vertex colors supply the tint. The
		// bubble ring is more opaque toward the top, where v is higher.
		pixels[x*64+y]=new Color32(255,255,255,(byte)(value*255f));
	}}
	// Passing true to Apply releases the CPU copy of the pixels after upload.
	texture.SetPixels32(pixels);texture.Apply(false,true);return texture;
}
public void Hide(){if(root.activeSelf){root.SetActive(false);}water=null;}public void Dispose(){UnityEngine.Object.Destroy(root);UnityEngine.Object.Destroy(mesh);foreach(var m in materials){UnityEngine.Object.Destroy(m);}foreach(var t in textures){UnityEngine.Object.Destroy(t);}}
}}
