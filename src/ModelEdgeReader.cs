/*
 * Lists every edge of one top-level Solid3d through the MultiCAD API and fingerprints the result
 * with SHA-256. Read turns the first argument handle into an object id, checks that the entity is
 * in scope, then calls Capture. Capture confirms that the active MultiCAD document is the named
 * drawing, walks the body's edge markers, builds one descriptor per edge, sorts them by marker,
 * serializes the payload and hashes it. Every failed check throws a DomainException, so a partial
 * edge list is never returned. Cancellation is tested between steps through the local Check.
 */
using NanoCAD.Contracts;
using System.Text.Json;
using RT=Teigha.DatabaseServices;
using Gs=Multicad.DatabaseServices;using McAd=Multicad.Mc3D;
namespace NanoCADBridge;
internal static class ModelEdgeReader
{
    /// <summary>
    /// Guard used for every check in this class: a false condition throws a DomainException
    /// carrying the given code and message.
    /// </summary>
    private static void Need(bool valid,string code,string message){if(!valid)throw new DomainException(code,message);}
    public static object Read(Arguments args,DocumentState state,RT.Transaction tx,RT.ObjectId model,string instance,CancellationToken cancel)
    {
        // The handle text is read as unsigned hexadecimal with the invariant culture, so "1F"
        // becomes 31.
        var d=state.Document.Database;long wire=(long)ulong.Parse(args.Handles[0],System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture);
        Need(d.TryGetObjectId(new RT.Handle(wire),out var id)&&!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased,"OBJECT_NOT_FOUND","Model body handle is unavailable.");
        // The exact type comparison rejects subclasses of Solid3d, and the owner must equal the
        // given model id.
        Need(tx.GetObject(id,RT.OpenMode.ForRead) is RT.Solid3d s&&s.GetType()==typeof(RT.Solid3d)&&s.OwnerId==model,"OUT_OF_SCOPE","Require one top-level native model representation.");
        return Capture(id,state,instance,cancel);
    }
    internal sealed record Edge(string marker,string model_edge_id,string curve_type,double[] start,double[] end,double length,CircleGeometry? circle=null);
    internal sealed record CircleGeometry(double[] center,double[] normal,double radius);
    internal sealed record Snapshot(EntityRef source_ref,string body_mc_id,string last_item_id,string edge_token,Edge[] edges);
    internal static Snapshot Capture(RT.ObjectId representation,DocumentState state,string instance,CancellationToken cancel,Action? checkCancel=null)
    {
        // Account each returned native edge against the inventory budget.
        void Check(){checkCancel?.Invoke();cancel.ThrowIfCancellationRequested();}Check();
        var inventory=new ModelInventoryBudget(Check);
        var doc=Gs.McDocument.ActiveDocument;
        // Both paths are expanded to full paths and compared case-insensitively, because the
        // MultiCAD ids built below refer to the active document.
        Need(state.Document.IsNamedDrawing&&doc is not null&&!string.IsNullOrWhiteSpace(doc.Path)
            &&string.Equals(System.IO.Path.GetFullPath(doc.Path),System.IO.Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH","The active MultiCAD document differs from the requested named drawing.");
        var body=Multicad.McObjectId.FromHandle(representation.Handle.Value,doc!.ID);NativeTopologyReadTrace.Observe("edge_body_id");
        var solid=body.GetObjectOfType<McAd.Mc3dSolid>();NativeTopologyReadTrace.Observe("edge_body_lookup");
        // The last part item id must be present, because its text is part of the hashed payload
        // and so ties the token to the current history state.
        Need(solid is not null&&solid.ID==body&&!solid.LastPartItemID.IsNull,"UNSUPPORTED_ENTITY_TYPE","Selected Solid3d has no available native model history.");
        Check();
        var solidBody=solid!.GetSolidBody();NativeTopologyReadTrace.Observe("edge_solid_body");Need(solidBody is not null,"HISTORY_UNAVAILABLE","Native body geometry is unavailable.");
        var markers=solidBody!.GetEdges();Check();NativeTopologyReadTrace.Observe("edge_markers");
        Need(markers is {Length:>0},"SUBENTITY_GEOMETRY_UNAVAILABLE","Native model has no readable edges.");
        var edges=new List<Edge>();var seen=new HashSet<long>();
        foreach(var raw in markers!)
        {
            // Markers must be positive and unique, and the seen set rejects a marker that appears
            // twice.
            Check();Need(raw>0&&seen.Add(raw),"SUBENTITY_IDENTITY_UNAVAILABLE","Duplicate or invalid native model edge marker.");
            var native=Multicad.McObjectId.FromGsMarker(body,raw);NativeTopologyReadTrace.Observe("edge_native_id",raw);
            // The resolved id must be an edge of this body whose marker matches the raw value
            // exactly.
            Need(!native.IsNull&&native.IsEdge&&native.ParentId==body&&native.GsMarker==raw,"SUBENTITY_IDENTITY_UNAVAILABLE","Marker did not resolve to an edge owned by this model.");
            using var geometry=McAd.Service.GetFEVGeometry(native,McAd.FEVGeometryQueryMode.CombinedComponentLocal);
            NativeTopologyReadTrace.Observe("edge_subentity_geometry",raw);
            var curve=geometry?.AsCurve();Need(curve is not null,"SUBENTITY_GEOMETRY_UNAVAILABLE","Native edge curve is unavailable; no partial inventory returned.");
            var start=curve!.StartPoint;var end=curve.EndPoint;double length=curve.LengthOfCurve;
            // Every coordinate and the length must be finite, and the length must exceed 1e-9,
            // which rejects degenerate edges.
            Need(new[]{start.X,start.Y,start.Z,end.X,end.Y,end.Z,length}.All(double.IsFinite)
                &&length>1e-9,"SUBENTITY_GEOMETRY_UNAVAILABLE","Native edge has invalid endpoints or length.");
            CircleGeometry? circle=null;
            // Circle data is attached only for a full circle, where length matches 2πr within
            // 1e-7·max(1,length). For r = 5, a length of about 31.4159 qualifies, while a half arc
            // of about 15.708 gets no circle.
            if(geometry!.GeometryType==McAd.SubentityGeometryType.CircularArc)
            {
                using var arc=geometry.CircArc;
                if(arc is not null&&double.IsFinite(arc.Radius)&&arc.Radius>0
                    &&Math.Abs(length-Math.PI*2*arc.Radius)<=1e-7*Math.Max(1,length))
                    circle=new CircleGeometry(new[]{arc.Center.X,arc.Center.Y,arc.Center.Z},new[]{arc.Normal.X,arc.Normal.Y,arc.Normal.Z},arc.Radius);
            }
            var edge=new Edge(raw.ToString(System.Globalization.CultureInfo.InvariantCulture),native.ToString(),curve.GetType().Name,new[]{start.X,start.Y,start.Z},new[]{end.X,end.Y,end.Z},length,circle);
            inventory.Add(edge);edges.Add(edge);
            Check();NativeTopologyReadTrace.Observe("edge_descriptor",raw);
        }
        // Sorting parses each marker back to a number, so "10" comes after "9", which a string
        // sort would not do.
        var ordered=edges.OrderBy(e=>long.Parse(e.marker,System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var source=Validation.NormalizeHandle(representation.Handle.ToString());var sourceRef=new EntityRef(instance,state.Id,source);
        string last=solid.LastPartItemID.ToString();
        // The hash input is the source reference, the body id, the last item id and the sorted
        // edges, so a change in any of them changes the token.
        Check();var bytes=JsonSerializer.SerializeToUtf8Bytes(new{source=sourceRef,body_mc_id=body.ToString(),last_item_id=last,edges=ordered},Wire.Json);
        // The serialized payload may not exceed 8 MiB; larger snapshots fail without omission or truncation.
        if(bytes.Length>ModelInventoryBudget.MaxBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Native model edge snapshot exceeds the actual8MiB serialized byte budget.");
        // Convert.ToHexString writes the 32-byte digest as 64 uppercase hex characters.
        var token=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));Check();
        // The snapshot returns the same ordered edge array that was hashed.
        return new Snapshot(sourceRef,body.ToString(),last,token,ordered);
    }
}
