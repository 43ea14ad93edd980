/*
 * Resolves the caller's target space to the active block record, and rejects any request that does
 * not match the space currently active.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices; using Teigha.Geometry;
namespace NanoCADBridge { internal static class CadWriteSpace { internal static ObjectId Resolve(Database db,Transaction tr,string target){ var model=((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace]; var current=db.CurrentSpaceId;
if(target=="model"&&current==model)return model;
// Paper needs a layout block whose layout is not the model one, so model space never qualifies
// here.
if(target=="paper"&&current!=model&&tr.GetObject(current,OpenMode.ForRead) is BlockTableRecord br&&br.IsLayout&&!((Layout)tr.GetObject(br.LayoutId,OpenMode.ForRead)).ModelType)return current;
throw new DomainException("OUT_OF_SCOPE","Activate the requested target_space before writing; paper requires an active sheet outside its model viewport."); } } }
