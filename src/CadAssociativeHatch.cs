/*
 * Creates an associative hatch from existing boundary curves in two phases that share state
 * through the Boundary record. Resolve checks every source ID: its exact curve type, its owning
 * space and database, its layer, fields and annotation state, and its existing hatch links. It
 * then snapshots each source, derives the hatch plane from the first group, and validates the
 * topology with a throwaway hatch. Complete applies the pattern, style, origin and loops to a
 * hatch, links each source back to it, and re-reads everything to confirm the request was kept.
 * Any failed check throws a DomainException with a code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge{internal static class CadAssociativeHatch{private static void Need(bool condition,string message,string code="UNSUPPORTED_HATCH_BOUNDARY"){if(!condition)throw new DomainException(code,message,false);}private static string Handle(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
/// <summary>
/// The ID groups keep the spec's order, and group 0 later supplies both the plane and the external
/// loop. The cancel action defaults to a no-op and is called before each unit of work so the caller
/// can abort.
/// </summary>
internal static Boundary Resolve(AssociativeHatchSpec spec,Database db,Transaction tr,ObjectId space,Action cancel=null){Action checkCancel=cancel??(()=>{});var slots=spec.Groups().Select(g=>g.Select(h=>CadStructureWriter.Find(db,h)).ToArray()).ToArray();var sources=new List<Source>();
var budget=new ModelInventoryBudget(checkCancel);
foreach(var id in slots.SelectMany(g=>g)){checkCancel();var obj=tr.GetObject(id,OpenMode.ForRead);var t=obj.GetType();
// The exact type comparison rejects subclasses of the listed curves, even though they also pass
// the Curve test.
Need(obj is Curve&&(t==typeof(Polyline)||t==typeof(Circle)||t==typeof(Ellipse)||t==typeof(Line)||t==typeof(Arc)||t==typeof(Spline))&&obj.OwnerId==space&&obj.Database==db,"Every boundary must be a local exact native curve in requested Model or active ordinary Paper space.","UNSUPPORTED_HATCH_BOUNDARY");var e=(Entity)obj;
var layer=(LayerTableRecord)tr.GetObject(e.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsDependent,"Boundary layers must be local and unlocked.","LAYER_UNAVAILABLE");
Need(!obj.HasFields&&obj.Annotative!=AnnotativeStates.True,"Field/annotative boundaries need their owning adapter.","UNSUPPORTED_HATCH_BOUNDARY");
using(var reactors=obj.GetPersistentReactorIds())
 {
 // Every existing persistent reactor must be an exact Hatch in the same space and database. That
 // hatch must be associative and must list this boundary among its associated IDs, or the source
 // is rejected.
 foreach(ObjectId rid in reactors){checkCancel();var r=tr.GetObject(rid,OpenMode.ForRead);Need(r is Hatch&&r.GetType()==typeof(Hatch)&&r.OwnerId==space&&r.Database==db,"Boundary has an unclassified or foreign persistent dependency.","UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY");var parent=(Hatch)r;using(var assoc=parent.GetAssociatedObjectIds()){
Need(parent.Associative&&assoc.Cast<ObjectId>().Contains(id),"A retained Hatch reverse link has no matching forward source ID.","UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY");}}
 // This snapshot is the baseline that the checks after topology validation and after hatch
 // creation compare against.
 var before=CadHatchEditingReader.CaptureBoundary(e,tr,checkCancel);
 budget.Add(before);sources.Add(new Source(id,before));}}
// The normal comes from the first Polyline in the group, else the first Circle, Ellipse or Arc, in
// that type order. Lines and Splines supply none, so a group with only those falls back to the Z
// axis.
var first=slots[0].Select(id=>(Entity)tr.GetObject(id,OpenMode.ForRead)).ToArray();var normal=new[]{first.OfType<Polyline>().Select(p=>p.Normal),first.OfType<Circle>().Select(p=>p.Normal),first.OfType<Ellipse>().Select(p=>p.Normal),first.OfType<Arc>().Select(p=>p.Normal)}.SelectMany(x=>x).FirstOrDefault();if(normal==default)normal=Vector3d.ZAxis;Need(double.IsFinite(normal.Length)&&Math.Abs(normal.Length-1)<=Tolerance.Global.EqualVector,"Native boundary plane must have a finite unit normal.","INVALID_GEOMETRY");
// The elevation is the first curve's start point expressed in plane coordinates. For example, with
// a Z-axis normal, a start at (3,4,7) gives an elevation of 7. The measuring hatch is
// non-associative and is disposed without being added to the database.
var start=((Curve)first[0]).StartPoint;double elevation=start.TransformBy(Matrix3d.WorldToPlane(normal)).Z;using(var measure=new Hatch(){Normal=normal,Elevation=elevation,Associative=false}){
var geometry=CadHatchAssociationTopology.Validate(slots.Select(g=>g.Select(id=>(Entity)tr.GetObject(id,OpenMode.ForRead)).ToArray()).ToArray(),measure,checkCancel);
// This confirms that topology validation left every source exactly as it was snapshotted.
foreach(var item in sources){checkCancel();var after=CadHatchEditingReader.CaptureBoundary((Entity)tr.GetObject(item.Id,OpenMode.ForRead),tr,checkCancel);Need(BlockMoveGeometry.SameProperties(item.Before,after),"Native topology preparation changed a retained boundary source.","NATIVE_HATCH_SOURCE_CHANGED");}
return new Boundary(spec,slots,normal,elevation,geometry,sources.ToArray());}}

/// <summary>
/// This drops only the given hatch handle from metadata.reactors, so before/after comparisons
/// ignore the single link that Complete adds. A snapshot without metadata or reactors throws here.
/// </summary>
private static System.Text.Json.JsonElement WithoutOwnLink(System.Text.Json.JsonElement snapshot,string hatch){var root=snapshot.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone());var metadata=root["metadata"].EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone());metadata["reactors"]=Wire.Element(metadata["reactors"].EnumerateArray().Where(id=>id.GetString()!=hatch).Select(id=>id.Clone()).ToArray());root["metadata"]=Wire.Element(metadata);return Wire.Element(root);}

/// <summary>
/// Every source is opened for write before the hatch is touched, so a source that cannot be written
/// fails before any hatch change.
/// </summary>
internal static void Complete(Hatch hatch,Boundary boundary,Transaction tr,Action cancel=null){Action checkCancel=cancel??(()=>{});foreach(var source in boundary.Sources){checkCancel();tr.GetObject(source.Id,OpenMode.ForWrite);}
hatch.Normal=boundary.Normal;hatch.Elevation=boundary.Elevation;checkCancel();hatch.SetHatchPattern(HatchPatternType.PreDefined,boundary.Spec.PatternName);
// Near allows an error of 1e-10 plus 1e-12 of the larger magnitude. For example, 1000 against
// 1000.0000000005 differs by 5e-10, which is within the limit of 1.1e-9. Non-finite values never
// match.
bool solid=boundary.Spec.PatternName.Equals("SOLID",StringComparison.OrdinalIgnoreCase);if(!solid){hatch.PatternScale=boundary.Spec.PatternScale;hatch.PatternAngle=boundary.Spec.PatternAngle;hatch.PatternDouble=false;}var o=boundary.Spec.OriginOcs;if(o!=null)hatch.Origin=new Point2d(o.X,o.Y);bool Near(double actual,double wanted)=>double.IsFinite(actual)&&double.IsFinite(wanted)&&Math.Abs(actual-wanted)<=1e-10+Math.Max(Math.Abs(actual),Math.Abs(wanted))*1e-12;
// Style matching is case-sensitive, and any value other than "normal" or "outer", including null,
// becomes IgnoreIslands.
hatch.HatchStyle=boundary.Spec.HatchStyle switch{"normal"=>HatchStyle.Normal,"outer"=>HatchStyle.Outer,_=>HatchStyle.IgnoreIslands};hatch.Associative=true;
for(int i=0;i<boundary.Groups.Length;i++){
 checkCancel();
 // Group 0 becomes the external loop, and every later group becomes a default loop.
 using(var ids=new ObjectIdCollection(boundary.Groups[i])){hatch.AppendLoop(i==0?HatchLoopTypes.External:HatchLoopTypes.Default,ids);}}
foreach(var source in boundary.Sources){checkCancel();var entity=(Entity)tr.GetObject(source.Id,OpenMode.ForWrite);using(var reactors=entity.GetPersistentReactorIds()){int links=reactors.Cast<ObjectId>().Count(id=>id==hatch.ObjectId);
// Two or more existing links fail, none adds one link, and exactly one is left as it is.
Need(links<=1,"Native Hatch supplied duplicate source reverse links.","NATIVE_HATCH_MISMATCH");if(links==0)entity.AddPersistentReactor(hatch.ObjectId);}}
// The evaluated hatch is checked against the geometry that Resolve captured.
checkCancel();hatch.EvaluateHatch(true);checkCancel();CadHatchAssociationGeometry.Verify(hatch,boundary.Geometry,checkCancel);
// Each requested setting is re-read after evaluation. The normal must match exactly, the origin is
// checked only if one was given, and the scale, angle and double flag are skipped for SOLID.
Need(hatch.Associative&&hatch.PatternType==HatchPatternType.PreDefined&&hatch.PatternName.Equals(boundary.Spec.PatternName,StringComparison.OrdinalIgnoreCase)&&hatch.Normal==boundary.Normal&&Near(hatch.Elevation,boundary.Elevation)&&hatch.HatchStyle==(boundary.Spec.HatchStyle switch{"normal"=>HatchStyle.Normal,"outer"=>HatchStyle.Outer,_=>HatchStyle.IgnoreIslands})&&(boundary.Spec.OriginOcs==null||(Near(hatch.Origin.X,boundary.Spec.OriginOcs.X)&&Near(hatch.Origin.Y,boundary.Spec.OriginOcs.Y)))&&(solid||(Near(hatch.PatternAngle,boundary.Spec.PatternAngle)&&Near(hatch.PatternScale,boundary.Spec.PatternScale)&&!hatch.PatternDouble)),"Native Hatch did not retain requested source association and predefined pattern settings.","NATIVE_HATCH_MISMATCH");var hatchHandle=Handle(hatch.ObjectId);
// Each source must now carry exactly one link to the hatch and be otherwise identical to its
// baseline snapshot.
foreach(var source in boundary.Sources){checkCancel();var entity=(Entity)tr.GetObject(source.Id,OpenMode.ForRead);using(var reactors=entity.GetPersistentReactorIds()){Need(reactors.Cast<ObjectId>().Count(id=>id==hatch.ObjectId)==1,"Native Hatch did not retain exactly one reverse source link.","NATIVE_HATCH_MISMATCH");var after=CadHatchEditingReader.CaptureBoundary(entity,tr,checkCancel);Need(BlockMoveGeometry.SameProperties(WithoutOwnLink(source.Before,hatchHandle),WithoutOwnLink(after,hatchHandle)),"Native Hatch creation changed its source geometry, properties, identity or other retained dependencies.","NATIVE_HATCH_MISMATCH");}}}internal sealed record Source(ObjectId Id,System.Text.Json.JsonElement Before);
internal sealed record Boundary(AssociativeHatchSpec Spec,ObjectId[][] Groups,Vector3d Normal,double Elevation,CadHatchAssociationGeometry.Boundary[] Geometry,Source[] Sources);}}
