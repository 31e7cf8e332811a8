using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static System.MathF;

namespace I76.Formats.Vegetation;

public static class PlantShading
{
    public const float FoliageCover = .12f, SolidCover = .20f, GroundBounce = .45f, Floor = .20f;
    /// <summary>
    /// Out-of-grid points return -1. The uint casts send negative indices past the upper bound too,
    /// so one compare per axis covers both sides. X varies fastest in the flat index.
    /// </summary>
    public sealed class Occluders { public Vector3 Origin; public float Cell; public int Nx, Ny, Nz; public float[] Density = Array.Empty<float>(); public int Index(Vector3 p) { var f=(p-Origin)/Cell; int i=(int)MathF.Floor(f.X),j=(int)MathF.Floor(f.Y),k=(int)MathF.Floor(f.Z); return (uint)i>=(uint)Nx||(uint)j>=(uint)Ny||(uint)k>=(uint)Nz?-1:(k*Ny+j)*Nx+i; } }
    /// <summary>
    /// Spiral sphere directions: Y steps evenly from just under 1 to just over -1, and each
    /// direction turns by the golden angle. About half of them point upward.
    /// </summary>
    static Vector3[] MakeDirs(int n){ var r=new Vector3[n]; for(int i=0;i<n;i++){ float z=1-2*(i+.5f)/n,rr=Sqrt(1-z*z),t=i*2.39996313f; r[i]=new Vector3(rr*Cos(t),z,rr*Sin(t)); } return r; }
    static readonly Vector3[] Dirs = MakeDirs(32);

    public static Occluders Grid(PlantMesh m)
    {
        // The cell is a fourteenth of the largest extent, but never under .03. For example, a
        // 2.8-tall tree gets .2 cells.
        var (lo0,hi)=m.Bounds(); var span=hi-lo0; float cell=Max(Max(span.X,Max(span.Y,span.Z))/14,.03f);
        // The grid starts one cell below the bounds and adds three cells per axis, so surface
        // samples and the offset marches start inside it. With a span of 2.8 and cells of .2, that
        // gives 14+3 = 17 cells.
        var g=new Occluders{Origin=lo0-new Vector3(cell),Cell=cell,
            Nx=(int)Ceiling(span.X/cell)+3,Ny=(int)Ceiling(span.Y/cell)+3,Nz=(int)Ceiling(span.Z/cell)+3};
        var acc=g.Density=new float[g.Nx*g.Ny*g.Nz];
        var ix=m.Indices;
        for(int t=0;t+2<ix.Count;t+=3){
            var a=m.Positions[ix[t]];var b=m.Positions[ix[t+1]];var c=m.Positions[ix[t+2]];
            float area=.5f*Vector3.Cross(b-a,c-a).Length(); if(area<1e-9f)continue;
            // Extra.Y above .5 marks foliage. Leaves block less per area than bark.
            float per=m.Extra[ix[t]].Y>.5f?FoliageCover:SolidCover;
            // About two samples per cell-sized patch of area, clamped to 1..48. Each sample
            // carries area/samples, so a triangle deposits per*area in total however many samples
            // it gets.
            int samples=Math.Clamp((int)Ceiling(area/(cell*cell)*2),1,48); float w=per*area/samples;
            // quasi-random barycentrics
            for(int s=0;s<samples;s++){
                // Additive recurrence steps give evenly spread points. Folding across u+v=1 keeps
                // each point inside the triangle.
                float u=(.5f+s*.7548777f)%1,v=(.5f+s*.5698403f)%1; if(u+v>1){u=1-u;v=1-v;}
                var p=a+(b-a)*u+(c-a)*v; int i=g.Index(p);if(i<0)continue; acc[i]+=w;
            }
        }
        // This turns the deposited cover area into density per unit volume, so density*step in
        // Bake is an optical depth.
        float inv=1/(cell*cell*cell);
        for(int i=0;i<acc.Length;i++)acc[i]*=inv;
        // One thin smoothing pass per axis removes dot artefacts.
        Smooth(acc,g.Nx,g.Ny,g.Nz,1,g.Nx);Smooth(acc,g.Nx,g.Ny,g.Nz,g.Nx,g.Ny);Smooth(acc,g.Nx,g.Ny,g.Nz,g.Nx*g.Ny,g.Nz);
        return g;
    }

    public static PlantMesh Bake(PlantMesh m, Occluders? occluders=null)
    {
        // The mesh is shaded in place and the same instance is returned.
        if(m.VertexCount==0)return m; var g=occluders??Grid(m);
        // Offset out along the normal so a vertex never occludes itself, then march
        // towards each direction of the sky and accumulate optical depth → transmittance.
        float step=g.Cell, offset=g.Cell;
        for(int i=0;i<m.VertexCount;i++){
            var n=m.Normals[i]; var p=m.Positions[i]+n*(offset*.5f);
            float direct=0,area=0;
            foreach(var l in Dirs){
                float ndl=Vector3.Dot(l,n);if(ndl<=0)continue;
                float tau=0,lit=1;float t=0;
                while(true){
                    var q=p+l*t;
                    // Points below y=0 are under the ground plane.
                    if(q.Y<0){ lit=GroundBounce;break; } // through the surface → only ground-bounced light gets there
                    int ix=g.Index(q);if(ix<0)break;
                    tau+=g.Density[ix]*step;t+=step;
                }
                direct+=ndl*lit*Exp(-tau); area+=ndl;
            }
            // A normal with no upward-facing direction keeps full sky.
            float sky=area>0?direct/area:1f;
            // Only W carries the shading. It never drops below Floor.
            var col=m.Colors[i];col.W=Max(sky,Floor);m.Colors[i]=col;
        }
        return m;
    }

    /// How much the canopy shades the ground around the base: the mean occluded
    /// share of the upper sky, taken at the centre and at four points on a ring.
    public static PlantMesh GroundShade(PlantMesh m, Occluders g)
    {
        if(m.VertexCount==0)return m;
        // sorted ascending, so the eightieth percentile is taken from the bottom
        float[] radii=[..m.Positions.Select(p=>Sqrt(p.X*p.X+p.Z*p.Z)).Order()];
        // With at least one vertex, Length*.8 stays below Length, so the index is in range. The
        // ring radius never drops below .1.
        float ringR=Max(.1f,radii[(int)(radii.Length*.8f)]);
        var sites=new[]{new Vector3(0,.02f,0),new Vector3(.35f*ringR,.02f,0),new Vector3(-.35f*ringR,.02f,0),
            new Vector3(0,.02f,.35f*ringR),new Vector3(0,.02f,-.35f*ringR)};
        float sum=0;
        foreach(var s in sites){
            float lit=0,w=0;
            foreach(var l in Dirs){ if(l.Y<=0)continue; float tau=0,d=0;
                float t=g.Cell*.75f;
                // The march begins at the site, which sits just above the ground. It stops once it
                // leaves the grid.
                while(true){ int ix=g.Index(s+l*d); if(ix<0)break; tau+=g.Density[ix]*t; d+=t; }
                lit+=l.Y*Exp(-tau); w+=l.Y; }
            // 0 means open sky and 1 means fully blocked, weighted by elevation. w is positive
            // because some directions always point upward.
            sum+=1-lit/w;
        }
        m.GroundShade=sum/sites.Length;
        m.GroundRadius=ringR;
        return m;
    }

    /// The three tiers are three cuts from *one* asset and must read alike. So the
    /// full tier's baked shading is spread through the occluder grid and sampled at
    /// the lighter tier's vertices, then the lighter tier's foliage is rebalanced
    /// until its weighted brightness matches the full tier's.
    public static PlantMesh Transfer(PlantMesh full,Occluders g,PlantMesh lighter)
    {
        // Foliage and bark are independent fields — their brightness does not scale
        // together (a crown can be well lit while its trunk base is deep in shade) —
        // so each is filled only from its own vertices, separately.
        var fields=new float[2][];
        for(int t=0;t<2;t++){ bool fol=t==1;
            var sum=new float[g.Density.Length];var cnt=new int[g.Density.Length];
            // Each vertex's baked W is averaged into the cell it falls in, for its own channel
            // only.
            for(int i=0;i<full.VertexCount;i++)if(full.Extra[i].Y>.5f==fol){int ix=g.Index(full.Positions[i]);if(ix<0)continue;sum[ix]+=full.Colors[i].W;cnt[ix]++;}
            // Fill returns null when a channel has no vertices in the grid. The empty array marks
            // that case.
            fields[t]=Fill(sum,cnt,g)??Array.Empty<float>();
        }
        // Sample at the vertex's recorded shading position where it has one.
        var ao=new float[lighter.VertexCount];
        void Apply(float floor){
            // The power darkens or lightens only foliage, with a .2 minimum. Bark keeps its
            // sampled value.
            for(int i=0;i<lighter.VertexCount;i++)if(lighter.Extra[i].Y>.5f){var col=lighter.Colors[i];col.W=Max(.2f,Pow(ao[i],floor));lighter.Colors[i]=col;}
        }
        for(int i=0;i<lighter.VertexCount;i++){
            int ch=lighter.Extra[i].Y>.5f?1:0;
            // bark takes foliage when it has none of its own, and vice versa
            var field=fields[ch].Length>0?fields[ch]:fields[1-ch];
            var p=lighter.ShadeAt.TryGetValue(i,out var home)?home:lighter.Positions[i];
            // If neither channel has data, the vertex stays at 1.
            ao[i]=field.Length==0?1:Math.Clamp(Trilinear(field,g,p),.2f,1f);
            var col=lighter.Colors[i];col.W=ao[i];lighter.Colors[i]=col;
        }
        // per the *visible* surface weighting, so it compares against what the player sees
        float target=Weighted(full,true);
        // The lighter tiers' silhouettes are a different cut, so their field can run
        // darker than the full tier's, which reads as the model jumping to a deeper
        // shade where the tier swaps.
        // Bisect the floor power until both tiers report the same weighted mean.
        if(!float.IsNaN(target)&&!float.IsNaN(Weighted(lighter,true))){
            // The exponent is searched in log space between .5 and 3. ao lies in .2..1, so a
            // larger exponent darkens. When lighter is still too bright, the low bound moves up.
            float lo=Log(.5f),hi=Log(3f);
            for(int it=0;it<12;it++){ float mid=(lo+hi)/2; Apply(Exp(mid));
                if(Weighted(lighter,true)>target)lo=mid;else hi=mid; }
            Apply(Exp((lo+hi)/2));
        }
        return lighter;
    }

    /// Push known values into cells that carry none, ring by ring out from
    /// where they do, until every reachable cell has a value.
    static float[]? Fill(float[] sum,int[] cnt,Occluders g)
    {
        var f=new float[sum.Length];var known=new bool[sum.Length];int seeded=0;
        for(int i=0;i<f.Length;i++)if(cnt[i]>0){f[i]=sum[i]/cnt[i];known[i]=true;seeded++;}
        if(seeded==0)return null;
        var nb=new[]{1,-1,g.Nx,-g.Nx,g.Nx*g.Ny,-g.Nx*g.Ny};
        while(seeded<f.Length){
            // New values are collected first and written after the sweep, so each ring uses only
            // values from the ring before it.
            var add=new List<(int,float)>();
            for(int k=0;k<g.Nz;k++)for(int j=0;j<g.Ny;j++)for(int i=0;i<g.Nx;i++){
                int ix=(k*g.Ny+j)*g.Nx+i; if(known[ix])continue;
                float s=0;int c=0;
                for(int d=0;d<6;d++){
                    bool edge=d switch{0=>i+1<g.Nx,1=>i>0,2=>j+1<g.Ny,3=>j>0,4=>k+1<g.Nz,_=>k>0};
                    if(edge&&known[ix+nb[d]]){s+=f[ix+nb[d]];c++;}}
                if(c>0)add.Add((ix,s/c));
            }
            if(add.Count==0)break; // nothing of this channel anywhere — stay neutral
            foreach(var (i,v) in add){f[i]=v;known[i]=true;}seeded+=add.Count;
        }
        return f;
    }

    static float Trilinear(float[] field,Occluders g,Vector3 p)
    {
        float F(int x,int y,int z)=>field[(z*g.Ny+y)*g.Nx+x];
        // Subtracting .5 puts the sample relative to cell centres. The point is clamped into the
        // grid.
        var q=Vector3.Clamp((p-g.Origin)/g.Cell-new Vector3(.5f),Vector3.Zero,new(g.Nx-1,g.Ny-1,g.Nz-1));
        // Capping at N-2 keeps i+1 inside the grid. A single-cell axis still works because of the
        // Min on i1.
        int i=Math.Min((int)q.X,Math.Max(0,g.Nx-2)),j=Math.Min((int)q.Y,Math.Max(0,g.Ny-2)),k=Math.Min((int)q.Z,Math.Max(0,g.Nz-2));
        int i1=Math.Min(i+1,g.Nx-1),j1=Math.Min(j+1,g.Ny-1),k1=Math.Min(k+1,g.Nz-1);
        float a=q.X-i,b=q.Y-j,c=q.Z-k;
        float x00=F(i,j,k)+(F(i1,j,k)-F(i,j,k))*a,x10=F(i,j1,k)+(F(i1,j1,k)-F(i,j1,k))*a;
        float x01=F(i,j,k1)+(F(i1,j,k1)-F(i,j,k1))*a,x11=F(i,j1,k1)+(F(i1,j1,k1)-F(i,j1,k1))*a;
        float y0=x00+(x10-x00)*b,y1=x01+(x11-x01)*b;return y0+(y1-y0)*c;
    }

    /// Weighted mean brightness of one channel, per surface area — what the model
    /// reads as. Not an average over vertices, which over-counts clusters.
    public static float Weighted(PlantMesh m,bool foliage)
    {
        double sum=0,area=0;
        for(int t=0;t+2<m.Indices.Count;t+=3){
            int a=m.Indices[t],b=m.Indices[t+1],c=m.Indices[t+2];
            // A triangle's channel comes from its first vertex.
            if(m.Extra[a].Y>.5f!=foliage)continue;
            float ar=.5f*Vector3.Cross(m.Positions[b]-m.Positions[a],m.Positions[c]-m.Positions[a]).Length();
            sum+=ar*(m.Colors[a].W+m.Colors[b].W+m.Colors[c].W)/3;area+=ar;
        }
        return area>0?(float)(sum/area):float.NaN;
    }

    /// One light 1-2-1 pass — removes the grid's cell-sized speckle, keeps it tight.
    static void Smooth(float[] g,int nx,int ny,int nz,int stride,int len)
    {
        var tmp=new float[len];int n=nx*ny*nz;
        // Only the index at the start of each line along this axis runs. The others are skipped.
        for(int i=0;i<n;i++){ var line=(i/stride)%len; if(line!=0)continue;
            for(int k=0;k<len;k++)tmp[k]=g[i+k*stride];
            // The copy in tmp means each neighbour is read before it is written. Positions past
            // either end count as zero.
            for(int k=0;k<len;k++){ float p=k>0?tmp[k-1]:0,q=k<len-1?tmp[k+1]:0;g[i+k*stride]=.25f*p+.5f*tmp[k]+.25f*q; }
        }
    }
}

public sealed class SpeciesDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required VegLayer Layer { get; init; }
    public bool Grass { get; init; }
    /// Tier 0 is built and baked in full; tiers 1 and 2 take their shading from it,
    /// so the three tiers of one model read alike.
    public required Func<ulong, int, PlantMesh> Build { get => (s,d)=>d==0?Full(s).Mesh:BuildTiers(s)[d]; init => _generate=value; }
    (PlantMesh Mesh, PlantShading.Occluders Grid) Full(ulong seed)
    {
        var mesh=_generate(seed,0);
        var g=PlantShading.Grid(mesh);
        PlantShading.Bake(mesh,g);
        PlantShading.GroundShade(mesh,g);
        return (mesh,g);
    }

    public PlantMesh[] BuildTiers(ulong seed)
    {
        var (half,g)=Full(seed);
        // Each call regenerates and rebakes tier 0 for the seed. The lighter tiers are sampled
        // through its grid.
        var tiers=new[]{half,PlantShading.Transfer(half,g,_generate(seed,1)),PlantShading.Transfer(half,g,_generate(seed,2))};
        // every tier rests on the same ground, so all share it
        foreach(var t in tiers){ t.GroundShade=half.GroundShade; t.GroundRadius=half.GroundRadius; }
        return tiers;
    }

    private readonly Func<ulong,int,PlantMesh> _generate;
    public float ScaleMin { get; init; } = .8f;
    public float ScaleMax { get; init; } = 1.25f;
    public float Stiffness { get; init; } = .5f;
    public float Radius { get; init; } = .6f;
    public int Variants { get; init; } = 3;
    public float Sink { get; init; } = .06f;
}
