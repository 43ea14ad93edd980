/*
 * Walks every leader branch and each of its lines, turning vertices and doglegs into coordinate
 * arrays, then adds text placement and the embedded multiline text settings into one JSON element.
 * Every number passes the finite check, so one NaN or infinity aborts the capture with
 * INVALID_GEOMETRY. The cancel callback runs before each branch, line, vertex and static column,
 * and one budget receives each vertex and branch entry as it is collected.
 */
using System.Collections.Generic;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadMLeaderStyleConsumerLayout
{
    /// <summary>
    /// Vertices nest inside lines inside branches; each branch entry goes to the budget after its
    /// vertices were added one by one.
    /// </summary>
    internal static JsonElement Capture(MLeader leader, MText text,System.Action cancel)
    {var budget=new ModelInventoryBudget(cancel);var leaders=new List<object>();foreach(var leaderIndex in leader.GetLeaderIndexes()){cancel();var lines=new List<object>();foreach(var lineIndex in leader.GetLeaderLineIndexes(leaderIndex)){cancel();
        // A negative native count is rejected; a count of zero leaves the line with an empty
        // vertex list.
        var vertexCount=leader.VerticesCount(lineIndex);if(vertexCount<0)throw new NanoCAD.Contracts.DomainException("INVALID_GEOMETRY","Native MLeader vertex count is invalid.");
        var vertices=new List<double[]>();for(var vertexIndex=0;vertexIndex<vertexCount;vertexIndex++){cancel();var vertex=Vector(leader.GetVertex(lineIndex,vertexIndex));budget.Add(vertex);vertices.Add(vertex);}
        lines.Add(new{line=lineIndex,vertices});
    }var entry=new{branch=leaderIndex,dogleg=Vector(leader.GetDogleg(leaderIndex)),dogleg_length=Finite(leader.GetDoglegLength(leaderIndex)),lines};budget.Add(entry);leaders.Add(entry);
    }var staticHeights=new List<double>();var isDynamic=text.ColumnType!=ColumnType.NoColumns;int? columnCount=isDynamic?(int?)text.ColumnCount:null;
        // Static columns are not NoColumns, so columnCount is set here; a count of 3 reads heights
        // for columns 0, 1 and 2.
        if(text.ColumnType==ColumnType.StaticColumns)for(var column=0;column<columnCount!.Value;column++){cancel();var height=Finite(text.GetColumnHeight(column));budget.Add(height);staticHeights.Add(height);}
        // With NoColumns, count, width, gutter, automatic_height and reversed are written as null
        // and static_heights stays empty.
        var element=NanoCAD.Contracts.Wire.Element(new{branches=leaders,text_location=Vector(leader.TextLocation),normal=Vector(leader.Normal),alignment=leader.TextAlignmentType.ToString(),angle_type=leader.TextAngleType.ToString(),attachment_direction=leader.TextAttachmentDirection.ToString(),attachment_type=leader.TextAttachmentType.ToString(),frame=leader.EnableFrameText,
        embedded=new{location=Vector(text.Location),normal=Vector(text.Normal),direction=Vector(text.Direction),rotation=Finite(text.Rotation),width=Finite(text.Width),height=Finite(text.Height),text_height=Finite(text.TextHeight),attachment=text.Attachment.ToString(),columns=new{type=text.ColumnType.ToString(),count=columnCount,static_heights=staticHeights,height_scope=text.ColumnType==ColumnType.DynamicColumns?"aggregate_dynamic_height_only_individual_automatic_heights_unverified":"ordinary_or_stored_static_heights",width=isDynamic?(double?)Finite(text.ColumnWidth):null,gutter=isDynamic?(double?)Finite(text.ColumnGutterWidth):null,automatic_height=isDynamic?(bool?)text.ColumnAutoHeight:null,reversed=isDynamic?(bool?)text.ColumnFlowReversed:null}}});
        // The finished element goes to a new budget built on the same cancel callback, apart from
        // the one used while collecting.
        new ModelInventoryBudget(cancel).Add(element);
        return element;
    }
    internal static double Finite(double value){if(!double.IsFinite(value))throw new NanoCAD.Contracts.DomainException("INVALID_GEOMETRY","Native MLeader layout is nonfinite.");return value;}
    /// <summary>
    /// One nonfinite coordinate rejects the whole point.
    /// </summary>
    internal static double[] Vector(Point3d point){return new double[]{Finite(point.X),Finite(point.Y),Finite(point.Z)};}
    internal static double[] Vector(Vector3d vector){return new double[]{Finite(vector.X),Finite(vector.Y),Finite(vector.Z)};}
}
