// Stands in for nanoCAD's executable: nanoCAD is not on these machines.
// Loads the stand-in API and the plug-in, opens the drawing named on the command line, calls the
// plug-in's Initialize on this (the UI) thread and keeps that thread in a loop that raises the
// application's Idle event. Typed commands on standard input stand for what a user does by hand.
using System.Reflection;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

if (args.Length < 1) { Console.Error.WriteLine("usage: Host <drawing path>"); return 2; }
foreach (var name in new[] { "hostmgd", "mapimgd", "MapiBaseTypes" }) Assembly.Load(name);
Application.DocumentManager.Open(args[0]);

var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NanoCADBridge.dll"));
var type = plugin.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type ?? throw new InvalidOperationException("The plug-in names no extension application.");
var application = (IExtensionApplication)Activator.CreateInstance(type)!;
application.Initialize();

var commands = new System.Collections.Concurrent.BlockingCollection<string>();
new Thread(() => { while (Console.ReadLine() is { } line) commands.Add(line); commands.Add("quit"); }) { IsBackground = true }.Start();
while (true)
{
    Application.RaiseIdle();
    if (!commands.TryTake(out var line, 10)) continue;
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    try { Console.WriteLine(Run(words[0], words[1..])); }
    catch (System.Exception error) { Console.WriteLine($"error: {error.Message}"); }
}
application.Terminate();
foreach (var document in Application.DocumentManager.Cast<Document>().ToList()) Application.DocumentManager.Close(document);
return 0;

static string Run(string command, string[] words)
{
    var active = Application.DocumentManager.MdiActiveDocument;
    switch (command)
    {
        case "select":
            // Selects objects of the active drawing by handle, as a user's pick would; no handle clears it.
            var ids = words.Select(h => active!.Database.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out var id) ? id : throw new ArgumentException($"no object {h}")).ToArray();
            active!.Editor.SetImpliedSelection(ids);
            return $"selected {ids.Length}";
        case "open":
            return $"opened {Application.DocumentManager.Open(string.Join(' ', words)).Name}";
        case "activate":
            var path = Path.GetFullPath(string.Join(' ', words));
            Application.DocumentManager.MdiActiveDocument = Application.DocumentManager.Cast<Document>().First(d => d.Name == path);
            return $"active {path}";
        case "layout":
            LayoutManager.Current.CurrentLayout = string.Join(' ', words);
            return $"layout {LayoutManager.Current.CurrentLayout}";
        case "attach_point_cloud":
            // The user's attach command: a point cloud from a plain points file into Model space.
            return $"attached {PointCloud.Attach(active!.Database, string.Join(' ', words)).Handle}";
        case "attribute_block":
            // The user's block definition with one attribute: attribute_block <name> <tag> <default text>.
            using (var tr = active!.Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(active.Database.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = words[0] };
                blocks.Add(block);
                block.AppendEntity(new AttributeDefinition { Tag = words[1], TextString = words[2] });
                tr.Commit();
                return $"defined {words[0]}";
            }
        case "insert":
            // The user's insert: insert <block> <x> <y> into the current space, its attributes filled from their definitions.
            using (var tr = active!.Database.TransactionManager.StartTransaction())
            {
                var db = active.Database;
                var definition = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[words[0]], OpenMode.ForRead);
                var reference = new BlockReference(new Point3d(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture), 0), definition.ObjectId);
                ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
                foreach (ObjectId id in definition)
                    if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute)
                    {
                        var value = new AttributeReference();
                        value.SetAttributeFromBlock(attribute, reference.BlockTransform);
                        reference.AttributeCollection.AppendAttribute(value, reference);
                    }
                tr.Commit();
                return $"inserted {reference.Handle}";
            }
        case "constrain_parallel":
            // The user's parametric tool: two lines of the active sheet made parallel.
            var sheet = Multicad.DatabaseServices.McDocumentsManager.GetActiveSheet()!;
            Ref Whole(string handle) => new(Multicad.McObjectId.FromHandle(Convert.ToInt64(handle, 16), Multicad.DatabaseServices.McDocument.ActiveDocument!.ID), -1, new(double.NaN, double.NaN, double.NaN), Multicad.McObjectId.Null);
            using (var manager = sheet.Get2dConstraintsManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.ACAD, sheet.ID, new Plane(Point3d.Origin, Vector3d.ZAxis))!)
                return manager.AddConstraint(new Multicad.DatabaseServices.Constraints.ConstraintInfo { Type = Multicad.DatabaseServices.Constraints.ConstraintType.GeomParallel, FirstObject = Whole(words[0]), SecondObject = Whole(words[1]) }, true).IsNull
                    ? $"not constrained {words[0]} {words[1]}: the constraint was not added" : $"constrained {words[0]} {words[1]}";
        default:
            return $"unknown command {command}; commands: select, open, activate, layout, attach_point_cloud, constrain_parallel, attribute_block, insert, quit";
    }
}

sealed record Ref(Multicad.McObjectId ObjectId, int PolylineSegmentIndex, Multicad.Geometry.Point3d PointRefOnObject, Multicad.McObjectId SubentId) : Multicad.DatabaseServices.Constraints.IConstraintObjectInfo;
