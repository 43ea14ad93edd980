// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Multileaders: branches of leader lines ending in a dogleg, and multiline text or block content.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum ContentType { NoneContent, BlockContent, MTextContent, ToleranceContent }
public enum TextAlignmentType { LeftAlignment, CenterAlignment, RightAlignment }
public enum TextAngleType { InsertAngle, HorizontalAngle, AlwaysRightReadingAngle }
public enum TextAttachmentDirection { AttachmentHorizontal, AttachmentVertical }
public enum TextAttachmentType { AttachmentTopOfTop, AttachmentMiddleOfTop, AttachmentMiddle, AttachmentMiddleOfBottom, AttachmentBottomOfBottom, AttachmentBottomLine, AttachmentAllLine }
public enum ColumnType { NoColumns, StaticColumns, DynamicColumns }

public class MLeader : Entity
{
    sealed record Branch(int Index, Vector3d Dogleg, double DoglegLength, List<int> Lines);
    List<Branch> _branches = new();
    Dictionary<int, List<Point3d>> _lines = new();
    int _nextLine;
    MText? _text;
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public Point3d TextLocation { get; set; }
    public ContentType ContentType { get; set; } = ContentType.MTextContent;
    public bool EnableFrameText { get; set; }
    public TextAlignmentType TextAlignmentType { get; set; }
    public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
    public TextAttachmentDirection TextAttachmentDirection { get; set; }
    public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
    public ObjectId MLeaderStyle { get; set; }
    public double ArrowSize { get; set; } = 2.5;
    public ObjectId BlockContentId { get; set; }
    public Point3d BlockPosition { get; set; }
    public Scale3d BlockScale { get; set; } = new(1);
    public double BlockRotation { get; set; }
    /// <summary>A copy of the content text; setting it stores a copy, so the leader's own text only changes through it.</summary>
    public MText? MText { get => (MText?)_text?.Clone(); set => _text = (MText?)value?.Clone(); }

    public int AddLeader() { var index = _branches.Count == 0 ? 0 : _branches.Max(b => b.Index) + 1; _branches.Add(new Branch(index, Vector3d.XAxis, 2.5, new())); return index; }
    public int AddLeaderLine(int leaderIndex) { var line = _nextLine++; Find(leaderIndex).Lines.Add(line); _lines[line] = new(); return line; }
    public void AddFirstVertex(int line, Point3d point) => Line(line).Insert(0, point);
    public void AddLastVertex(int line, Point3d point) => Line(line).Add(point);
    public void SetVertex(int line, int index, Point3d point) => Line(line)[index] = point;
    public int[] GetLeaderIndexes() => _branches.Select(b => b.Index).ToArray();
    public int[] GetLeaderLineIndexes(int leaderIndex) => Find(leaderIndex).Lines.ToArray();
    public int VerticesCount(int line) => Line(line).Count;
    public Point3d GetVertex(int line, int index) => Line(line)[index];
    public Vector3d GetDogleg(int leaderIndex) => Find(leaderIndex).Dogleg;
    public void SetDogleg(int leaderIndex, Vector3d direction) => Replace(Find(leaderIndex) with { Dogleg = direction.GetNormal() });
    public double GetDoglegLength(int leaderIndex) => Find(leaderIndex).DoglegLength;
    public void SetDoglegLength(int leaderIndex, double length) => Replace(Find(leaderIndex) with { DoglegLength = length });
    Branch Find(int index) => _branches.FirstOrDefault(b => b.Index == index) ?? throw new Runtime.Exception(ErrorStatus.InvalidIndex);
    void Replace(Branch branch) => _branches[_branches.FindIndex(b => b.Index == branch.Index)] = branch;
    List<Point3d> Line(int line) => _lines.TryGetValue(line, out var vertices) ? vertices : throw new Runtime.Exception(ErrorStatus.InvalidIndex);

    protected override IEnumerable<Point3d> ExtentPoints()
    {
        foreach (var p in _lines.Values.SelectMany(v => v)) yield return p;
        if (_text is { } text) foreach (var p in new[] { text.GeometricExtents.MinPoint, text.GeometricExtents.MaxPoint }) yield return p;
        else if (ContentType == ContentType.BlockContent) yield return BlockPosition;
    }
    public override void TransformBy(Matrix3d m)
    {
        foreach (var line in _lines.Values) for (int i = 0; i < line.Count; i++) line[i] = line[i].TransformBy(m);
        _branches = _branches.Select(b => b with { Dogleg = b.Dogleg.TransformBy(m).GetNormal(), DoglegLength = b.DoglegLength * b.Dogleg.TransformBy(m).Length }).ToList();
        TextLocation = TextLocation.TransformBy(m); BlockPosition = BlockPosition.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
        _text = (MText?)_text?.GetTransformedCopy(m);
    }
}
