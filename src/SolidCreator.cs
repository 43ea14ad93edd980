/*
 * Builds new Solid3d bodies from specs and makes edited copies of existing model-space solids,
 * then returns them without appending them. Resolve checks source handles first. Its ids feed
 * Boolean, TransformCopy, DrillCopy or SolidFinisher.Create, and each of these edits a clone, so
 * the stored sources stay unchanged. Each builder disposes its body on failure and hands it to the
 * caller on success, once it has checked that the body is non-empty with finite positive volume.
 * Finishing copies are bound to a topology snapshot token, so the selected edge and face ids still
 * match the source.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using System.Diagnostics;
namespace NanoCADBridge;
internal static class SolidCreator{
 public static ObjectId[] Resolve(SolidBooleanSpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources(spec.SourceHandles,db,tr,model);
 public static ObjectId[] Resolve(SolidTransformCopySpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources([spec.SourceHandle],db,tr,model);
 public static ObjectId[] Resolve(DrilledSolidCopySpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources([spec.SourceHandle],db,tr,model);
 /// <summary>
 /// Finishing copies also check the topology token and the selections here, so a stale selection
 /// fails before any clone is made.
 /// </summary>
 public static ObjectId[] Resolve(SolidFinishingCopySpec spec,Database db,Transaction tr,ObjectId model,EntityRef reference,Action? cancel=null){var s=ResolveSources([spec.SourceHandle],db,tr,model);SolidFinisher.Validate(spec,(Solid3d)tr.GetObject(s[0],OpenMode.ForRead),reference,cancel);return s;}
 /// <summary>
 /// Each handle must name an object of exactly type Solid3d that the model space record owns
 /// directly. The first failing handle throws, so no partial array is returned.
 /// </summary>
 static ObjectId[] ResolveSources(string[] handles,Database db,Transaction tr,ObjectId model)=>handles.Select(handle=>{var id=CadStructureWriter.Find(db,handle);var o=tr.GetObject(id,OpenMode.ForRead);if(o is not Solid3d s||o.GetType()!=typeof(Solid3d)||s.OwnerId!=model)throw new DomainException("OUT_OF_SCOPE","Sources must be top-level native Model Space Solid3d.",false,new{handle});
   if(s.IsNull)throw new DomainException("DEGENERATE_GEOMETRY","Source is an empty solid.",false,new{handle});
   // Either history flag being set is enough to refuse the source.
   if(s.RecordHistory||s.ShowHistory)throw new DomainException("UNSUPPORTED_SOLID_HISTORY","Copying solids with enabled native history flags is not supported.",false,new{handle});
   return id;}).ToArray();

 /// <summary>
 /// Only sources[0] and sources[1] are used: the first is cloned as the result and the second as a
 /// disposable tool, so neither stored solid changes. An unknown operator or an empty result, such
 /// as intersecting disjoint solids, throws inside the try, which disposes the clone.
 /// </summary>
 public static Solid3d Boolean(SolidBooleanSpec spec,ObjectId[] sources,Transaction tr,Action<string,long>? trace=null){var watch=Stopwatch.StartNew();void Trace(string stage)=>trace?.Invoke(stage,watch.ElapsedMilliseconds);Trace("clone_first_begin");var present=(Solid3d)tr.GetObject(sources[0],OpenMode.ForRead);var result=(Solid3d)present.Clone();try{Trace("clone_first_returned");using var influence=(Solid3d)tr.GetObject(sources[1],OpenMode.ForRead).Clone();Trace("boolean_begin");result.BooleanOperation(spec.Operator switch{"union"=>BooleanOperationType.Join,"intersection"=>BooleanOperationType.Intersection,"subtract"=>BooleanOperationType.Subtract,_=>throw new DomainException("INVALID_ARGUMENT","Unknown solid boolean.")},influence);Trace("boolean_returned");if(result.IsNull)throw new DomainException("EMPTY_SOLID_RESULT","Boolean result is empty; no entity was appended.");return result;}catch{result.Dispose();throw;}}
 /// <summary>
 /// Extrudes a closed polyline at elevation BaseZ straight along Z by Height. The temporary
 /// polyline and options are disposed, and only the body survives.
 /// </summary>
 public static Solid3d Create(ExtrudedSolidSpec spec){using var profile=new Polyline(spec.Profile.Length);for(int i=0;i<spec.Profile.Length;i++)profile.AddVertexAt(i,new Point2d(spec.Profile[i].X,spec.Profile[i].Y),0,0,0);profile.Closed=true;profile.Elevation=spec.BaseZ;using var sweep=new SweepOptions();var body=new Solid3d();try{body.RecordHistory=false;body.CreateExtrudedSolid(profile,new Vector3d(0,0,spec.Height),sweep);return body;}catch{body.Dispose();throw;}}

 /// <summary>
 /// Translation only displaces. Rotation turns by Angle about the normalized Direction through
 /// Origin. Any other kind mirrors across the plane through Origin whose normal is Direction.
 /// </summary>
 public static Solid3d TransformCopy(SolidTransformCopySpec spec,ObjectId sourceId,Transaction tr){Point3d Point(Point3 p)=>new(p.X,p.Y,p.Z);Vector3d Vector(Point3 p)=>new(p.X,p.Y,p.Z);var source=(Solid3d)tr.GetObject(sourceId,OpenMode.ForRead);var transform=spec.Transform;Matrix3d m;if(transform.Kind=="translation")m=Matrix3d.Displacement(Vector(transform.Displacement!));
  else if(transform.Kind=="rotation")m=Matrix3d.Rotation(transform.Angle,Vector(transform.Direction!).GetNormal(),Point(transform.Origin!));
  else{using var plane=new Plane(Point(transform.Origin!),Vector(transform.Direction!).GetNormal());m=Matrix3d.Mirroring(plane);}
 var result=(Solid3d)source.Clone();try{result.TransformBy(m);RequireVolume(result);return result;}catch{result.Dispose();throw;}}

 public static Solid3d DrillCopy(DrilledSolidCopySpec spec,ObjectId sourceId,Transaction tr){var result=(Solid3d)tr.GetObject(sourceId,OpenMode.ForRead).Clone();try{Drill(spec,result);return result;}catch{result.Dispose();throw;}}

 /// <summary>In place native hole mutator; fills no production attachment state.</summary>
 public static void Drill(DrilledSolidCopySpec spec,Solid3d target){var oldVolume=target.MassProperties.Volume;var axis=new Vector3d(spec.Direction.X,spec.Direction.Y,spec.Direction.Z).GetNormal();var start=new Point3d(spec.Start.X,spec.Start.Y,spec.Start.Z);
  using var tool=new Solid3d();tool.RecordHistory=false;tool.CreateFrustum(spec.Depth,spec.Radius,spec.Radius,spec.Radius);
  // Turns the Z-built tool onto the drill axis about their cross product. For an axis pointing
  // down Z the cross product is zero but the angle is pi, so X serves as the pivot. An axis along
  // +Z needs no turn.
  var rotation=Vector3d.ZAxis.CrossProduct(axis);var angle=Vector3d.ZAxis.GetAngleTo(axis);if(angle>1e-12)tool.TransformBy(Matrix3d.Rotation(angle,rotation.Length>1e-12?rotation.GetNormal():Vector3d.XAxis,Point3d.Origin));
  // Centres the tool midway along the hole so it spans Start to Start+axis*Depth. For example,
  // Start (0,0,0), axis (1,0,0) and Depth 10 give a centroid at (5,0,0).
  tool.TransformBy(Matrix3d.Displacement(start+axis*(spec.Depth/2)-tool.MassProperties.Centroid));
  target.BooleanOperation(BooleanOperationType.Subtract,tool);RequireVolume(target);
  // The cut must remove more than max(1e-7, |old volume|*1e-9), which is 1e-6 for a 1000-unit
  // body. A tool that misses the body therefore fails instead of yielding an unchanged copy.
  var removed=oldVolume-target.MassProperties.Volume;var tolerance=Math.Max(1e-7,Math.Abs(oldVolume)*1e-9);if(!double.IsFinite(removed)||removed<=tolerance)throw new DomainException("NO_MATERIAL_REMOVED","Cylindrical cut removed no measurable volume; nothing appended.");}

 /// <summary>
 /// Kernel primitives come at their default placement. Optional fields are read only for the kinds
 /// that need them, and an unknown kind throws inside the try, so the body is disposed.
 /// </summary>
 public static Solid3d Create(SolidSpec spec){var body=new Solid3d();try{body.RecordHistory=false;switch(spec.Kind){case "box":body.CreateBox(spec.Size!.X,spec.Size.Y,spec.Size.Z);break;case "sphere":body.CreateSphere(spec.Radius);break;case "cylinder":body.CreateFrustum(spec.Height,spec.Radius,spec.Radius,spec.Radius);break;case "frustum":body.CreateFrustum(spec.Height,spec.Radius,spec.Radius,spec.TopRadius!.Value);break;case "torus":body.CreateTorus(spec.Radius,spec.MinorRadius!.Value);break;case "wedge":body.CreateWedge(spec.Size!.X,spec.Size.Y,spec.Size.Z);break;case "pyramid":body.CreatePyramid(spec.Height,spec.Sides!.Value,spec.Radius,spec.TopRadius!.Value);break;default:throw new DomainException("INVALID_ARGUMENT","Unsupported solid primitive.");}
 // Placement is by centroid, so a wedge or pyramid lands by its centre of mass, not its box
 // centre.
 var c=body.MassProperties.Centroid;body.TransformBy(Matrix3d.Displacement(new Point3d(spec.Center.X,spec.Center.Y,spec.Center.Z)-c));return body;}catch{body.Dispose();throw;}}
 /// <summary>
 /// The XY profile is rotated a quarter turn about X, shifted by AxisOrigin, and revolved about
 /// vertical Z through that origin. Profile X is the radial offset and Y the height, so (3,2) lands
 /// at AxisOrigin+(3,0,2).
 /// </summary>
 public static Solid3d Create(RevolvedSolidSpec spec){using var profile=new Polyline(spec.Profile.Length);for(int i=0;i<spec.Profile.Length;i++)profile.AddVertexAt(i,new Point2d(spec.Profile[i].X,spec.Profile[i].Y),0,0,0);profile.Closed=true;var origin=new Point3d(spec.AxisOrigin.X,spec.AxisOrigin.Y,spec.AxisOrigin.Z);profile.TransformBy(Matrix3d.Displacement(origin-Point3d.Origin)*Matrix3d.Rotation(Math.PI/2,Vector3d.XAxis,Point3d.Origin));using var revolve=new RevolveOptions();var body=new Solid3d();try{body.RecordHistory=false;body.CreateRevolvedSolid(profile,origin,Vector3d.ZAxis,spec.Angle,spec.StartAngle,revolve);RequireVolume(body);return body;}catch{body.Dispose();throw;}}

 /// <summary>
 /// Smooth lofts use one Z-normal circle per section, in spec order. The options are read back and
 /// refused if they came out ruled or closed. The section circles are disposed in finally whether
 /// or not the loft succeeds.
 /// </summary>
 public static Solid3d Create(LoftedSolidSpec spec){if(spec.Interpolation=="ruled")return CreateRuled(spec);var sections=new List<Entity>();try{foreach(var section in spec.Sections)sections.Add(new Circle(new Point3d(section.Center.X,section.Center.Y,section.Center.Z),Vector3d.ZAxis,section.Radius));using var options=new LoftOptionsBuilder{Closed=false,NoTwist=true,AlignDirection=true,Simplify=true,Ruled=false}.ToLoftOptions();if(options.Ruled||options.Closed)throw new DomainException("NATIVE_OPTIONS_MISMATCH","Loft options do not preserve the requested smooth interpolation.");var body=new Solid3d();try{body.RecordHistory=false;body.CreateLoftedSolid(sections.ToArray(),Array.Empty<Entity>(),null,options);RequireVolume(body);VerifyLoftSections(body,spec);return body;}catch{body.Dispose();throw;}}finally{foreach(var entity in sections)entity.Dispose();}}
 /// <summary>
 /// Builds one two-section smooth loft per consecutive pair, verifies each, and joins them into the
 /// first. Setting piece to null once it becomes final stops finally from disposing the kept body.
 /// </summary>
 static Solid3d CreateRuled(LoftedSolidSpec spec){Solid3d? final=null;try{for(int i=1;i<spec.Sections.Length;i++){var pair=new[]{spec.Sections[i-1],spec.Sections[i]};Solid3d? piece=Create(new LoftedSolidSpec("smooth",pair,spec.Layer));try{RuledLoftVerifier.Verify(piece,pair);if(final is null){final=piece;piece=null;}else final.BooleanOperation(BooleanOperationType.Join,piece);}finally{piece?.Dispose();}}RequireVolume(final!);RuledLoftVerifier.Verify(final!,spec.Sections);VerifyLoftSections(final!,spec);return final!;}catch{final?.Dispose();throw;}}
 /// <summary>
 /// Slices the body with a horizontal plane through each section centre. Each slice needs finite
 /// positive area and perimeter and a finite centroid, and the index of the failing section is
 /// reported.
 /// </summary>
 static void VerifyLoftSections(Solid3d solid,LoftedSolidSpec spec){for(int i=0;i<spec.Sections.Length;i++){var section=spec.Sections[i];var center=new Point3d(section.Center.X,section.Center.Y,section.Center.Z);using var plane=new Plane(center,Vector3d.ZAxis);using var region=solid.GetSection(plane);if(region is null||region.IsNull)throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Loft has no section at an input profile.",false,new{section_index=i});var origin=center;var xAxis=Vector3d.XAxis;var yAxis=Vector3d.YAxis;var area=region.AreaProperties(ref origin,ref xAxis,ref yAxis);var mapped=origin+xAxis*area.Centroid.X+yAxis*area.Centroid.Y;if(!double.IsFinite(area.Area)||area.Area<=0||!double.IsFinite(area.Perimeter)||area.Perimeter<=0||!double.IsFinite(mapped.X)||!double.IsFinite(mapped.Y)||!double.IsFinite(mapped.Z))throw new DomainException("INVALID_GEOMETRY","Loft input section has no finite positive geometry.",false,new{section_index=i});}}

 /// <summary>
 /// Rejects empty bodies and any volume that is zero, negative, infinite or NaN.
 /// </summary>
 static void RequireVolume(Solid3d solid){if(solid.IsNull)throw new DomainException("EMPTY_SOLID_RESULT","Kernel returned an empty solid; nothing appended.");var v=solid.MassProperties.Volume;if(!double.IsFinite(v)||v<=0)throw new DomainException("INVALID_GEOMETRY","Kernel returned nonpositive or nonfinite solid volume.");}
 internal static Point3d ToPoint3d(Point3 p)=>new(p.X,p.Y,p.Z);
}
/// <summary>Native creation, application, and validation for solid finishing.</summary>
internal static class SolidFinisher{
 static System.Text.Json.JsonElement Snapshot(Solid3d solid,EntityRef source,Action? cancel)=>Wire.Element(SolidTopologyReader.Capture(solid,source,CancellationToken.None,cancel));
 static void Need(bool condition,string code,string message){if(!condition)throw new DomainException(code,message);}
 internal static void Validate(SolidFinishingCopySpec spec,Solid3d source,EntityRef reference,Action? cancel=null){
   // A matching token shows the topology is unchanged since the client read it; otherwise the
   // stored ids could address other geometry.
   var snap=Snapshot(source,reference,cancel);Need(snap.GetProperty("snapshot_token").GetString()==spec.TopologyToken,"STALE_TOPOLOGY","Reacquire the source topology; snapshot differs.");
   // Shell copies select faces, while fillet and chamfer copies select edges; ids match by ordinal
   // string.
   var role=spec.Kind=="shell_copy"?"faces":"edges";
   var values=snap.GetProperty(role).EnumerateArray().Select(x=>x.GetProperty("native_id").GetString()!).ToHashSet(StringComparer.Ordinal);
   Need(spec.Subentities.All(values.Contains),"SUBENTITY_NOT_FOUND","Selected subentity does not belong to this source snapshot.");
   if(spec.BaseFace!=null)Need(snap.GetProperty("faces").EnumerateArray().Any(x=>x.GetProperty("native_id").GetString()==spec.BaseFace),"SUBENTITY_NOT_FOUND","Chamfer base face does not belong to the source.");
 }
 /// <summary>
 /// The clone must have no database id and must reproduce the source token. This confirms the
 /// selected ids address the same subentities on the clone before they are applied to it.
 /// </summary>
 internal static Solid3d Create(SolidFinishingCopySpec spec,Solid3d source,EntityRef reference,Action? cancel=null){Validate(spec,source,reference,cancel);cancel?.Invoke();var clone=(Solid3d)source.Clone();try{Need(clone.ObjectId.IsNull&&Snapshot(clone,reference,cancel).GetProperty("snapshot_token").GetString()==spec.TopologyToken,"SUBENTITY_IDENTITY_UNAVAILABLE","Clone does not retain the complete source topology mapping.");Apply(spec,clone,reference,true,cancel);return clone;}catch{clone.Dispose();throw;}}
 internal static SolidStockGeometry Apply(SolidFinishingCopySpec spec,Solid3d target,EntityRef reference,bool topologyAlreadyValidated=false,Action? cancel=null){if(!topologyAlreadyValidated)Validate(spec,target,reference,cancel);cancel?.Invoke();var role=spec.Kind=="shell_copy"?SubentityType.Face:SubentityType.Edge;var ids=spec.Subentities.Select(value=>ToSubentityId(value,role)).ToArray();SolidStockGeometry? stock=null;
   // Every edge gets radius Size, with zero start and end setbacks.
   if(spec.Kind=="fillet_copy")target.FilletEdges(ids,new DoubleCollection(Enumerable.Repeat(spec.Size,ids.Length).ToArray()),new DoubleCollection(new double[ids.Length]),new DoubleCollection(new double[ids.Length]));
   else if(spec.Kind=="chamfer_copy")target.ChamferEdges(ids,ToSubentityId(spec.BaseFace!,SubentityType.Face),spec.Size,spec.OtherSize);
   else stock=CadSolidStockEditor.Shell(spec,target,ids,cancel??(()=>{}));
   // Cancellation is polled again before the result must prove it is non-empty with finite
   // positive volume.
   cancel?.Invoke();Need(!target.IsNull,"EMPTY_SOLID_RESULT","Native finishing produced an empty body.");var volume=target.MassProperties.Volume;Need(double.IsFinite(volume)&&volume>0,"INVALID_GEOMETRY","Native finishing did not leave a finite positive body.");return stock!;}
 /// <summary>
 /// Ids arrive as decimal strings parsed with the invariant culture; non-numeric input throws.
 /// </summary>
 internal static SubentityId ToSubentityId(string value,SubentityType kind)=>new(kind,new IntPtr(long.Parse(value,System.Globalization.CultureInfo.InvariantCulture)));
}
