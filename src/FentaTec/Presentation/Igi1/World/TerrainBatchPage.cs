/*
 * Collects terrain vertices and 16-bit indices for one cell key in CPU lists, tracks their
 * bounding box relative to the cell origin, and uploads them to a GPU mesh only when needed. Each
 * frame, BeginFrame clears the per-frame state, and then Queue and RequestQuery record draw ranges
 * and the nearest distance, which DrawOrder uses to sort pages. EnsureUploaded either sends only
 * the newly appended tail into the existing storage or recreates the storage at a power-of-two
 * size, and it reports each mesh create and destroy to the owning batcher. Release counts dead
 * vertices, and NeedsCompaction reports when at least half of the vertices are dead.
 */
using System.Collections;
using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

internal sealed class TerrainBatchPage
{
    /// <summary>
    /// Pages are sorted by LayerSlot first; within a layer, the page with the smaller
    /// MinimumDistance comes first.
    /// </summary>
    public static Comparison<TerrainBatchPage> DrawOrder { get; } = static(left,right)=>
    {
        int layer=left.Key.LayerSlot.CompareTo(right.Key.LayerSlot);
        return layer==0?left.MinimumDistance.CompareTo(right.MinimumDistance):layer;
    };

    /// <summary>
    /// 65536 is the number of vertices that ushort indices (0 to 65535) can address; CanFit and the
    /// clamp on vertex capacity keep to this limit.
    /// </summary>
    public const int MaximumBatchVertices=1<<16;
    private const int MinimumVertexCapacity=64;
    private const int MinimumIndexCapacity=192;
    private readonly List<Vertex3D> _vertices=new();
    private readonly List<ushort> _indices=new();
    private readonly List<VisibleDraw> _visible=new();
    private readonly List<MeshDrawRange> _visibleRanges=new();
    private int _uploadedVertices;
    private int _uploadedIndices;
    private int _vertexCapacity;
    private int _indexCapacity;
    private int _deadVertices;
    private bool _dirty;
    private bool _queryRequested;
    /// <summary>
    /// The bounds start inverted, so the first ExpandBounds sets both corners to that point; while
    /// the page is empty, ContainsCamera returns false.
    /// </summary>
    private Vector3f _minimum=new(float.MaxValue);
    private Vector3f _maximum=new(float.MinValue);
    private readonly TerrainBatcher _owner;

    public TerrainBatchPage(TerrainBatchKey key,IGraphicsDevice device,TerrainBatcher owner)
    {
        Key=key;
        _owner=owner;
        // The origin is the cell coordinates times 2048 metres, so CellX 3 gives an X origin of
        // 6144; the bounds are relative to this origin.
        OriginMetres=new(key.CellX*2048d,key.CellY*2048d,key.CellZ*2048d);
        // Only base keys get an occlusion query; other keys hold None, so RequestQuery returns
        // false for them.
        OcclusionQuery=key.IsBase?device.CreateOcclusionQuery():OcclusionQueryHandle.None;
    }

    public TerrainBatchKey Key{get;private set;}
    public Vector3d OriginMetres{get;private set;}
    public MeshHandle Mesh{get;private set;}
    public OcclusionQueryHandle OcclusionQuery{get;private set;}
    public OcclusionBounds Bounds=>new(_minimum,_maximum);
    public bool HasVisibleRanges=>_visible.Count>0;
    public int VertexCount=>_vertices.Count;
    public int VertexCapacity=>_vertexCapacity;
    public int DeadVertexCount=>_deadVertices;
    /// <summary>
    /// For example, 500 dead of 1000 vertices gives true, 499 gives false, and a page with no dead
    /// vertices always gives false.
    /// </summary>
    public bool NeedsCompaction=>_deadVertices>0&&_deadVertices*2>=_vertices.Count;
    public void Release(int vertexCount)=>_deadVertices+=vertexCount;

    /// <summary>
    /// Clears the geometry but keeps Mesh and its capacities; setting the uploaded counts to zero
    /// and marking the page dirty makes the next EnsureUploaded write from the start into the
    /// existing storage if the data fits.
    /// </summary>
    public void Reset()
    {
        _vertices.Clear();
        _indices.Clear();
        _visible.Clear();
        _visibleRanges.Clear();
        _minimum=new(float.MaxValue);
        _maximum=new(float.MinValue);
        _deadVertices=0;
        _uploadedVertices=0;
        _uploadedIndices=0;
        _dirty=true;
        _queryRequested=false;
        MinimumDistance=double.MaxValue;
    }

    public void Rekey(TerrainBatchKey key,IGraphicsDevice device)
    {
        Key=key;
        OriginMetres=new(key.CellX*2048d,key.CellY*2048d,key.CellZ*2048d);
        // The old query is destroyed before a new one may be created, so a rekey from one base key
        // to another still gets a fresh query.
        if(OcclusionQuery.IsValid)
        {
            device.DestroyOcclusionQuery(OcclusionQuery);
            OcclusionQuery=OcclusionQueryHandle.None;
        }
        if(key.IsBase)OcclusionQuery=device.CreateOcclusionQuery();
        Reset();
    }

    public bool ContainsCamera(in Vector3d cameraMetres,double margin)
    {
        // The camera is moved into page-relative coordinates in double precision, then compared
        // with the float bounds widened by the margin.
        double x=cameraMetres.X-OriginMetres.X,y=cameraMetres.Y-OriginMetres.Y,z=cameraMetres.Z-OriginMetres.Z;
        return x>=_minimum.X-margin&&x<=_maximum.X+margin&&y>=_minimum.Y-margin&&y<=_maximum.Y+margin&&z>=_minimum.Z-margin&&z<=_maximum.Z+margin;
    }

    public bool QueryRequested=>_queryRequested;
    public double MinimumDistance{get;private set;}

    public ReadOnlySpan<MeshDrawRange> VisibleRanges
    {
        get
        {
            // Queued draws are sorted nearest first, and the ranges are rebuilt on every get; the
            // returned span points into _visibleRanges, so it is only valid until that list
            // changes again.
            if(_visible.Count>1)_visible.Sort(static(left,right)=>left.Distance.CompareTo(right.Distance));
            _visibleRanges.Clear();
            foreach(var draw in _visible)_visibleRanges.Add(draw.Range);
            return System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_visibleRanges);
        }
    }

    public bool CanFit(int vertices)=>_vertices.Count+vertices<=MaximumBatchVertices;

    public MeshDrawRange Append(ReadOnlySpan<Vertex3D> vertices,ReadOnlySpan<ushort> indices,int sourceVertex,Vector3f translation)
    {
        int firstVertex=_vertices.Count;
        int firstIndex=_indices.Count;
        _vertices.EnsureCapacity(firstVertex+vertices.Length);
        _indices.EnsureCapacity(firstIndex+indices.Length);
        foreach(var vertex in vertices)
        {
            Vector3f p=new(vertex.Position.X+translation.X,vertex.Position.Y+translation.Y,vertex.Position.Z+translation.Z);
            // n is the tip of the normal drawn from the translated position, so the bounds also
            // enclose the normal endpoints.
            Vector3f n=new(p.X+vertex.Normal.X,p.Y+vertex.Normal.Y,p.Z+vertex.Normal.Z);
            ExpandBounds(p);
            ExpandBounds(n);
            _vertices.Add(new(p,vertex.Normal,vertex.DiffuseU,vertex.DiffuseV,vertex.LightmapU,vertex.LightmapV,vertex.Colour,vertex.SurfaceNormal));
        }
        // Source indices count from sourceVertex and are rebased onto firstVertex: with
        // firstVertex 100, sourceVertex 40 and index 45, the result is 105. checked throws
        // OverflowException if the result falls outside 0 to 65535.
        foreach(var index in indices)_indices.Add(checked((ushort)(firstVertex+index-sourceVertex)));
        _dirty=true;
        // The returned range is in index units: it starts at firstIndex and spans indices.Length
        // indices.
        return new(firstIndex,indices.Length);
    }

    public void BeginFrame()
    {
        _visible.Clear();
        _visibleRanges.Clear();
        MinimumDistance=double.MaxValue;
        _queryRequested=false;
    }

    public bool Queue(MeshDrawRange range,double distance)
    {
        // Returns true only for the first range queued since BeginFrame.
        bool first=_visible.Count==0;
        _visible.Add(new(range,distance));
        MinimumDistance=Math.Min(MinimumDistance,distance);
        return first;
    }

    public bool RequestQuery(double distance)
    {
        MinimumDistance=Math.Min(MinimumDistance,distance);
        // MinimumDistance is updated even when the query is declined; the method returns true at
        // most once between BeginFrame calls, and only when the page has a query.
        if(_queryRequested||!OcclusionQuery.IsValid)return false;
        _queryRequested=true;
        return true;
    }

    public void EnsureUploaded(IGraphicsDevice device)
    {
        if(!_dirty&&Mesh.IsValid)return;
        // The incremental path sends only the data appended since the last upload; this relies on
        // Append never changing data that was already uploaded.
        if(Mesh.IsValid&&_vertices.Count<=_vertexCapacity&&_indices.Count<=_indexCapacity)
            device.UploadMeshRange(Mesh,_uploadedVertices,System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_vertices)[_uploadedVertices..],_uploadedIndices,System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_indices)[_uploadedIndices..]);
        else
        {
            if(Mesh.IsValid)
            {
                device.DestroyMesh(Mesh);
                Mesh=MeshHandle.None;
                _owner.NotePageMeshDestroyed();
            }
            _owner.NotePageMeshCreated();
            // For example, 300 vertices give 512, 10 vertices give the minimum of 64, and the
            // result is capped at 65536; the index capacity has no cap, so 1000 indices give 1024,
            // with a minimum of 192.
            _vertexCapacity=Math.Min(MaximumBatchVertices,(int)Math.Max(MinimumVertexCapacity,BitOperations.RoundUpToPowerOf2((uint)_vertices.Count)));
            _indexCapacity=(int)Math.Max(MinimumIndexCapacity,BitOperations.RoundUpToPowerOf2((uint)_indices.Count));
            Mesh=device.CreateMeshStorage(_vertexCapacity,_indexCapacity);
            device.UploadMeshRange(Mesh,0,System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_vertices),0,System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_indices));
        }
        _uploadedVertices=_vertices.Count;
        _uploadedIndices=_indices.Count;
        _dirty=false;
    }

    public void Destroy(IGraphicsDevice device)
    {
        if(Mesh.IsValid)
        {
            device.DestroyMesh(Mesh);
            Mesh=MeshHandle.None;
            _owner.NotePageMeshDestroyed();
        }
        if(OcclusionQuery.IsValid){device.DestroyOcclusionQuery(OcclusionQuery);OcclusionQuery=OcclusionQueryHandle.None;}
        // The CPU lists are kept, and zero capacity forces the next EnsureUploaded to create new
        // storage.
        _uploadedVertices=0;_uploadedIndices=0;_vertexCapacity=0;_indexCapacity=0;
    }

    private void ExpandBounds(Vector3f point)
    {
        _minimum=new(Math.Min(_minimum.X,point.X),Math.Min(_minimum.Y,point.Y),Math.Min(_minimum.Z,point.Z));
        _maximum=new(Math.Max(_maximum.X,point.X),Math.Max(_maximum.Y,point.Y),Math.Max(_maximum.Z,point.Z));
    }

    private readonly record struct VisibleDraw(MeshDrawRange Range,double Distance);
}
