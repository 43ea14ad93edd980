/*
 * Reports a native solid as an anonymous object ready for serialization. Volume, centroid and
 * extent corners are given only for a non-empty body, along with the history flags and how long
 * the read took.
 */
using System.Diagnostics;
namespace NanoCADBridge;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;using Teigha.Geometry;using System.Threading;
internal static class SolidGeometryReader{
 public static object Read(Solid3d solid,CancellationToken cancellation){
  // The exact type check refuses derived solid classes.
  if(solid.GetType()!=typeof(Solid3d))throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Only native Solid3d is supported; custom solid subclasses require a separate adapter.");
  cancellation.ThrowIfCancellationRequested();var watch=Stopwatch.StartNew();bool empty=solid.IsNull;double? volume=null;double[]? centroid=null;object? extents=null;
  if(!empty){var properties=solid.MassProperties;volume=Number(properties.Volume);centroid=Point(properties.Centroid);var bounds=solid.GeometricExtents;extents=new{min=Point(bounds.MinPoint),max=Point(bounds.MaxPoint)};}
  bool recordsFeatures=solid.RecordHistory;bool showsFeatures=solid.ShowHistory;
  // A slow read still succeeds; past 500 ms a notice is added instead of failing the read.
  cancellation.ThrowIfCancellationRequested();return new{solid_kind=nameof(Solid3d),body_state=empty?"empty":"body",volume,centroid,bounds=extents,volume_unit="drawing_units_cubed",record_history=recordsFeatures,show_history=showsFeatures,history_scope="native_flags_only_feature_graph_not_exposed",inspection_duration_ms=watch.ElapsedMilliseconds,budget_notice=watch.ElapsedMilliseconds>500?"Inspection exceeded the former diagnostic budget; properties were read successfully.":null};}
 /// <summary>
 /// Any NaN or infinite value aborts the whole read instead of being serialized.
 /// </summary>
 static double Number(double value)=>double.IsFinite(value)?value:throw new DomainException("OBJECT_READ_FAILED","Non-finite native solid property.");
 static double[] Point(Point3d p)=>[Number(p.X),Number(p.Y),Number(p.Z)];
}
