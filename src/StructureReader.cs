/*
 * Builds structural snapshots of a drawing and a depth-first tree of block occurrences. Read
 * collects every record of one section into a list inside the caller's transaction, then hands the
 * whole list to the page store, so later cursor calls are answered from that stored snapshot.
 * ReadNodes walks the entities of a resolved block, recurses into referenced definitions, and
 * composes transforms on the way down. Both paths stop with a DomainException on cancellation or
 * on size limits, rather than returning partial data. Shared helpers check string length and
 * finite numbers on every value they emit.
 */
using System.Text.Json; using Teigha.DatabaseServices; using Teigha.Geometry; using Teigha.Runtime;
using System; using System.Collections.Generic; using System.Linq;
using System.Threading; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal sealed class StructureReader{
/// <summary>
/// Holds snapshots across calls, keyed per record by its handle, so one reader instance must serve
/// both the first page and its cursor continuations.
/// </summary>
readonly string _instance;readonly SnapshotPages<StructureRecord> _pages=new(i=>i.@ref.handle);
public StructureReader(string instance){_instance=instance;}
/// <summary>
/// Handles go through Validation.NormalizeHandle, so every reference the reader emits uses the same
/// handle format.
/// </summary>
EntityRef Ref(ObjectId id,string doc)=>new(_instance,doc,Validation.NormalizeHandle(id.Handle.ToString()));
/// <summary>
/// A length of exactly 16384 passes; one character more fails the whole read instead of cutting the
/// text short.
/// </summary>
static string Text(string text)=>text.Length>16384?throw new DomainException("ENTITY_TOO_LARGE","Structural text exceeds 16384 characters."):text;
static double Number(double value)=>double.IsFinite(value)?value:throw new DomainException("OBJECT_READ_FAILED","Non-finite structural geometry.");
static double[] Point(Point3d p)=>new[]{Number(p.X),Number(p.Y),Number(p.Z)};
static double[] Vector(Vector3d v)=>new[]{Number(v.X),Number(v.Y),Number(v.Z)};
/// <summary>
/// Flattens the matrix row by row, so element [r,c] lands at index r*4+c; for example, row 1,
/// column 3 becomes index 7.
/// </summary>
static double[] Matrix(Matrix3d m){double[] result=new double[16];for(int r=0;r<4;r++)for(int c=0;c<4;c++)result[r*4+c]=Number(m[r,c]);return result;}
/// <summary>
/// The checks run in a fixed order, so a by-layer color is reported as by_layer even if other flags
/// are set. The aci and rgb fields are null unless the method is ACI or true color.
/// </summary>
static object Color(Teigha.Colors.Color color)=>new{method=color.IsByLayer?"by_layer":color.IsByBlock?"by_block":color.IsByAci?"aci":color.IsByColor?"true_color":color.ColorMethod.ToString(),aci=color.IsByAci?(int?)color.ColorIndex:null,rgb=color.IsByColor?new int[]{color.Red,color.Green,color.Blue}:null};
/// <summary>
/// PathName is read only for external or overlay references; every other block gets a null path.
/// </summary>
BlockInfo BasicBlock(BlockTableRecord block,string doc)=>new(Ref(block.ObjectId,doc),Text(block.Name),block.IsLayout,block.IsAnonymous,block.IsDynamicBlock,block.IsFromExternalReference,block.IsFromOverlayReference,block.IsDependent,Point(block.Origin),block.Units.ToString(),block.IsFromExternalReference||block.IsFromOverlayReference?Text(block.PathName):null);
/// <summary>
/// An ordinary block returns its BlockInfo as it is. An external reference is serialized, copied
/// into a name-keyed dictionary of cloned elements (cloned so they do not depend on the parsed
/// document), and then given an external_reference entry. Add throws if that key already exists.
/// </summary>
object Block(BlockTableRecord block,string doc,Database db,Transaction tr,Action cancel)
{BlockInfo basic=BasicBlock(block,doc);if(!block.IsFromExternalReference&&!block.IsFromOverlayReference)return basic;var result=Wire.Element(basic).EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone(),StringComparer.Ordinal);
result.Add("external_reference",CadExternalReferences.ReadDefinition(block,"xref",Ref(block.ObjectId,doc),db,tr,cancel));return result;}
/// <summary>
/// Without a cursor, the whole section is read and stored, and the first page is returned. With a
/// cursor, the drawing is not read at all.
/// </summary>
public StructurePage Read(Arguments args,DocumentState state,Transaction tr,CancellationToken cancellation)
{Action cancel=()=>cancellation.ThrowIfCancellationRequested();string section=args.Section;string key=args.FilterKey("get_structure");
StructurePage Page(SnapshotPage<StructureRecord> page)=>new(section,page.items,page.total_count,page.returned_count,page.complete,page.next_cursor);
// The continuation is matched against the document id, the revision and the filter key, so a
// cursor only resumes the snapshot it came from.
if(args.Cursor!=null)return Page(_pages.Next(args.Cursor,state.Id,state.Revision,null,key,args.PageSize));
// The serialized size of each record is added to a running total before the record is stored. With
// 4096-byte records, the 2049th record pushes the total past 8388608 and fails the whole read.
var records=new List<StructureRecord>();int bytes=0;var db=state.Document.Database;void Add(DBObject obj,string name,object properties){var record=new StructureRecord(Ref(obj.ObjectId,state.Id),section,Text(name),properties);bytes+=JsonSerializer.SerializeToUtf8Bytes(record,Wire.Json).Length;if(bytes>8388608)throw new DomainException("QUERY_LIMIT_EXCEEDED","Structure snapshot exceeds the actual 8 MiB memory budget; no record-count truncation occurred.");records.Add(record);}
// Groups are named by their dictionary key. Erased entries and entries that are not a Group are
// skipped silently.
if(section=="groups")foreach(DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.GroupDictionaryId,OpenMode.ForRead)){cancel();var id=entry.Value;if(id.IsErased)continue;if(tr.GetObject(entry.Value,OpenMode.ForRead) is not Group group)continue;Add(group,entry.Key,CadDrawingGroups.Read(group,entry.Key,db,tr,cancel));}
else if(section=="table_styles"||section=="mleader_styles"){var dictionaryId=section=="table_styles"?db.TableStyleDictionaryId:db.MLeaderStyleDictionaryId;foreach(DBDictionaryEntry entry in (DBDictionary)tr.GetObject(dictionaryId,OpenMode.ForRead)){cancel();var id=entry.Value;if(id.IsErased)continue;var obj=tr.GetObject(entry.Value,OpenMode.ForRead);bool owned=obj.OwnerId==dictionaryId&&(section=="table_styles"?obj.GetType()==typeof(TableStyle):obj.GetType()==typeof(MLeaderStyle));bool named=!entry.Key.Contains('|');
// A style counts as owned only if the dictionary owns it and its type matches exactly. Leader
// styles need only ownership for a full read, while table styles also need a key without a pipe.
// All other entries fall through to a minimal record.
if(owned&&obj is MLeaderStyle leaderStyle)Add(obj,entry.Key,CadMLeaderStyleWriter.ReadProperties(leaderStyle,entry.Key,db,tr,cancel));
else if(owned&&named&&obj is TableStyle tableStyle){var tableStyleRead=CadTableStyleWriter.TryReadProperties(tableStyle,db,tr,cancel);if(tableStyleRead.properties is not null)Add(obj,entry.Key,new{native_type=obj.GetType().Name,is_local=named,can_reference=true,is_current=obj.ObjectId==db.Tablestyle,table_style=tableStyleRead.properties});else Add(obj,entry.Key,new{native_type=obj.GetType().Name,is_local=named,can_reference=true,is_current=obj.ObjectId==db.Tablestyle,table_style_unavailable_reason=tableStyleRead.unsupported_reason!});}
else Add(obj,entry.Key,new{native_type=obj.GetType().Name,is_local=named,can_reference=owned&&named});}}
else if(section=="layouts"||section=="viewports"||section=="viewport_clipping")foreach(DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId,OpenMode.ForRead)){cancel();var layout=(Layout)tr.GetObject(entry.Value,OpenMode.ForRead);if(section=="viewport_clipping"&&layout.ModelType)continue;if(section=="layouts")Add(layout,layout.LayoutName,LayoutMetadataReader.ReadLayout(layout,tr,db,id=>Ref(id,state.Id),cancel,()=>cancel()));else foreach(ObjectId itemId in (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId,OpenMode.ForRead)){cancel();if(itemId.IsErased)continue;if(tr.GetObject(itemId,OpenMode.ForRead) is not Viewport viewport)continue;
// Viewports are found by scanning each layout's block for Viewport objects. The viewport number is
// formatted with the invariant culture so that names like "Layout1:2" do not change with locale.
// Model-space layouts are skipped only for the clipping section.
Add(viewport,layout.LayoutName+":"+viewport.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),section=="viewport_clipping"?CadViewportClipping.Read(viewport,layout,Ref(viewport.ObjectId,state.Id),db,tr,()=>cancel()):LayoutMetadataReader.ReadViewport(viewport,layout,tr,db,item=>Ref(item,state.Id),cancel,()=>cancel()));}}
else{ObjectId table;switch(section){case "layers":table=db.LayerTableId;break;case "linetypes":table=db.LinetypeTableId;break;case "text_styles":table=db.TextStyleTableId;break;case "dimension_styles":table=db.DimStyleTableId;break;case "blocks":table=db.BlockTableId;break;default:throw new DomainException("INVALID_ARGUMENT","Unknown structure section.");}
// The switch above throws for any unknown section name before a table is opened. Erased records
// are skipped.
foreach(ObjectId id in (SymbolTable)tr.GetObject(table,OpenMode.ForRead)){cancel();if(id.IsErased)continue;var record=(SymbolTableRecord)tr.GetObject(id,OpenMode.ForRead);
// The color object is disposed after it has been converted. The linetype is emitted as a
// reference, not as a name.
if(record is LayerTableRecord layer)using(Teigha.Colors.Color layerColor=layer.Color)Add(layer,layer.Name,new{is_off=layer.IsOff,is_frozen=layer.IsFrozen,is_locked=layer.IsLocked,is_dependent=layer.IsDependent,is_current=layer.ObjectId==db.Clayer,is_plottable=layer.IsPlottable,color=Color(layerColor),linetype=Ref(layer.LinetypeObjectId,state.Id),lineweight=(int)layer.LineWeight,transparency=CadAppearanceProperties.ReadTransparency(layer.Transparency),description=CadAppearanceProperties.ReadDescription(layer)});
else if(record is LinetypeTableRecord linetype)Add(linetype,linetype.Name,LinetypeMetadataReader.Read(linetype,tr,db,id=>Ref(id,state.Id),cancel,()=>cancel()));
else if(record is TextStyleTableRecord textStyle)Add(textStyle,textStyle.Name,CurrentStyleProperties(TextStyleMetadataReader.Read(textStyle,()=>cancel()),textStyle.ObjectId==db.Textstyle));
else if(record is DimStyleTableRecord dimensionStyle)Add(dimensionStyle,dimensionStyle.Name,CurrentStyleProperties(DimensionStyleMetadataReader.Read(dimensionStyle,tr,db,id=>Ref(id,state.Id),()=>cancel(),()=>cancel()),dimensionStyle.ObjectId==db.Dimstyle));
else if(record is BlockTableRecord block)Add(block,block.Name,Block(block,state.Id,db,tr,()=>cancel()));
else throw new DomainException("OBJECT_READ_FAILED","Unexpected symbol table record type.");}}
// The complete record array becomes the stored snapshot, so page size affects only what is
// returned now.
return Page(_pages.First(state.Id,state.Revision,null,key,records.ToArray(),args.PageSize));}

/// <summary>
/// Resolves the root block from the requested space or block name, then emits one node per entity.
/// A reference recurses into its definition only when its expansion is "expanded".
/// </summary>
internal NodeResult ReadNodes(Arguments args,DocumentState state,Transaction tr,CancellationToken cancellation)
{Action cancel=()=>cancellation.ThrowIfCancellationRequested();CadBlockSpace.Scope rootScope=CadBlockSpace.Resolve(tr,state.Document.Database,args.Space,args.BlockSpace,args.BlockName);BlockTableRecord root=rootScope.Block;
// stack holds only the definitions on the current recursion path. warnings is a set, so each
// reason is reported once. bytes is shared by every level of the walk.
var db=state.Document.Database;ObjectId model=root.ObjectId;var nodes=new List<BlockNode>();var stack=new HashSet<ObjectId>();var warnings=new HashSet<string>();int bytes=0;
// ancestors lists the handles above this entity. parent maps the entity's own coordinates into the
// root block's space.
void Walk(Entity entity,string[] ancestors,Matrix3d parent,int depth)
{cancel();if(nodes.Count>=args.MaxNodes)throw new DomainException("QUERY_LIMIT_EXCEEDED","Block occurrence count exceeds max_nodes; request a smaller max_depth.");
// For example, a line inside a definition referenced by top-level reference "1A" gets the path
// ["1A", its own handle].
string handle=Ref(entity.ObjectId,state.Id).handle;var path=ancestors.Append(handle).ToArray();bool topLevel=ancestors.Length==0;
var summary=EntityAdapter.Summary(entity,model,_instance,state.Id,false)with{space=topLevel?rootScope.Kind:"block_definition"};EntityDetail? detail=null;InsertInfo? reference=null;AttributeInfo? attribute=null;BlockTableRecord? child=null;
Matrix3d childTransform=parent;
// The definition must be a plain BlockTableRecord owned by the block table and must not be a
// layout. Anything else fails the whole walk.
if(entity.GetType()==typeof(BlockReference)){var br=(BlockReference)entity;var definition=(BlockTableRecord)tr.GetObject(br.BlockTableRecord,OpenMode.ForRead);if(definition.GetType()!=typeof(BlockTableRecord)||definition.OwnerId!=db.BlockTableId||definition.IsLayout)throw new DomainException("OBJECT_READ_FAILED","Block reference definition has an unexpected native type or owner.");BlockInfo definitionInfo=BasicBlock(definition,state.Id);
// The reason is chosen in priority order: external or dependent, then dynamic, then cycle, then
// depth. With MaxDepth 1, a top-level reference at depth 0 is expanded, but a reference nested
// inside it at depth 1 gets depth_limit.
childTransform=parent*br.BlockTransform;bool dynamic=br.IsDynamicBlock||definitionInfo.is_dynamic;string expansion=definitionInfo.is_xref||definitionInfo.is_overlay||definitionInfo.is_dependent?"external_reference":dynamic?"dynamic_block":stack.Contains(definition.ObjectId)?"cycle":depth>=args.MaxDepth?"depth_limit":"expanded";
// When the reference is not expanded, child stays null, so its members are not walked; only the
// warning reason is recorded.
if(expansion!="expanded")warnings.Add(expansion);else child=definition;var attributes=new List<AttributeInfo>();int attributeBytes=0;
// Any erased, foreign or differently typed member of the attribute collection aborts the walk
// instead of being skipped.
foreach(ObjectId id in br.AttributeCollection){cancel();if(id.IsErased||id.IsEffectivelyErased||tr.GetObject(id,OpenMode.ForRead) is not AttributeReference ar||ar.GetType()!=typeof(AttributeReference)||ar.OwnerId!=br.ObjectId)throw new DomainException("OBJECT_READ_FAILED","Unexpected, erased or foreign attribute collection member.");
// Attribute sizes are checked against the same 241664-byte budget as the nodes, counting the bytes
// already used. Attributes take parent because they share the reference's coordinate space.
var info=Attribute(ar,ar.Tag,ar.Invisible,ar.IsConstant,parent,topLevel);attributeBytes+=JsonSerializer.SerializeToUtf8Bytes(info,Wire.Json).Length;if(bytes+attributeBytes>241664)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Block attribute data exceeds the actual response-byte budget; no truncated values returned.");attributes.Add(info);}
// Both the reference's own transform and the composed one are stored, so a client can place the
// reference locally or in root space.
reference=new InsertInfo(definitionInfo,Point(br.Position),Vector(br.Normal),new[]{Number(br.ScaleFactors.X),Number(br.ScaleFactors.Y),Number(br.ScaleFactors.Z)},Number(br.Rotation),Matrix(br.BlockTransform),Matrix(childTransform),attributes.ToArray(),dynamic,expansion,EntityAdapter.StoredProperties(br));
summary=summary with{type="BlockReference",detail_support="supported"};}
else if(entity.GetType()==typeof(AttributeDefinition)){var ad=(AttributeDefinition)entity;attribute=Attribute(ad,ad.Tag,ad.Invisible,ad.Constant,parent,topLevel);summary=summary with{type="AttributeDefinition",detail_support="supported"};}
else if(entity.GetType()==typeof(Line)||entity.GetType()==typeof(Circle)||entity.GetType()==typeof(Arc)||entity.GetType()==typeof(Ellipse)||entity.GetType()==typeof(Spline)||entity.GetType()==typeof(Polyline)||entity.GetType()==typeof(DBText)||entity.GetType()==typeof(MText)||entity.GetType()==typeof(Hatch))
{summary=summary with{detail_support="supported"};detail=EntityAdapter.Detail(entity,summary,cancellation,true,true)with{coordinate_system=topLevel?rootScope.Kind=="paper"?"paper":"WCS":"parent_definition"};}
else{warnings.Add("unsupported_entity_type");summary=summary with{type="Unknown",detail_support="unsupported_type"};}
// Each node records the matrix of the space that holds it. Its serialized size, including
// attributes, is counted before it is added, so the limit fails the walk rather than truncating
// it.
var node=new BlockNode(path,summary,Matrix(parent),detail,reference,attribute);bytes+=JsonSerializer.SerializeToUtf8Bytes(node,Wire.Json).Length;if(bytes>241664)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Block hierarchy exceeds response budget; request a smaller max_depth.");nodes.Add(node);
// The definition is removed in finally, so two sibling references to the same block are not
// reported as a cycle. Erased members inside a definition are skipped.
if(child is not null){stack.Add(child.ObjectId);try{foreach(ObjectId id in child){cancel();if(id.IsErased||id.IsEffectivelyErased)continue;if(tr.GetObject(id,OpenMode.ForRead) is not Entity member||member.OwnerId!=child.ObjectId)throw new DomainException("OBJECT_READ_FAILED","Block member is not an owned entity.");Walk(member,path,childTransform,depth+1);}}finally{stack.Remove(child.ObjectId);}}}
// Root members start at depth 0 with the identity matrix. An erased or foreign root member fails
// the walk.
foreach(ObjectId id in root){cancel();if(id.IsErased||id.IsEffectivelyErased||tr.GetObject(id,OpenMode.ForRead) is not Entity entity||entity.OwnerId!=root.ObjectId)throw new DomainException("OBJECT_READ_FAILED","Root entity is not in the selected block.");Walk(entity,[],Matrix3d.Identity,0);}
return new NodeResult(BasicBlock(root,state.Id),rootScope.Kind,rootScope.ScopeId,args.MaxDepth,args.MaxNodes,warnings.ToArray(),nodes.ToArray());
// The coordinate label is "paper" or "WCS" for top-level attributes, depending on the root scope,
// and "parent_definition" for nested ones.
AttributeInfo Attribute(DBText attribute,string tag,bool invisible,bool constant,Matrix3d parent,bool topLevel)=>new(Ref(attribute.ObjectId,state.Id),Text(tag),Text(attribute.TextString),Point(attribute.Position),Number(attribute.Height),Number(attribute.Rotation),invisible,constant,topLevel?rootScope.Kind=="paper"?"paper":"WCS":"parent_definition",Matrix(parent),new(Text(attribute.Layer),attribute.LayerId.Handle.ToString()),EntityAdapter.StoredProperties(attribute),new(Ref(attribute.TextStyleId,state.Id),Text(attribute.TextStyleName),Number(attribute.WidthFactor),Number(attribute.Oblique),attribute.HorizontalMode.ToString(),attribute.VerticalMode.ToString(),Point(attribute.AlignmentPoint)),NativeAttributeMText.Read(attribute,id=>Ref(id,state.Id),()=>cancel()));}
/// <summary>
/// The style properties are serialized and parsed into a mutable node so that is_current can be set
/// or overwritten before they are turned back into an element.
/// </summary>
static JsonElement CurrentStyleProperties(object properties,bool current){var node=System.Text.Json.Nodes.JsonNode.Parse(Wire.Element(properties).GetRawText())!;node["is_current"]=current;return Wire.Element(node);}
}
