using NanoCAD.Contracts;
using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Snapshots of hatch boundary curves, taken before and after an edit and compared with BlockMoveGeometry.SameProperties.</summary>
internal static class CadHatchEditingReader
{
    static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// The curve's type, handle, display properties, 17 evaluated points and its metadata: the
    /// handles of its persistent reactors, its extension dictionary and how much XData it holds.
    /// </summary>
    internal static JsonElement CaptureBoundary(Entity entity, Transaction tr, Action cancel)
    {
        cancel();
        var curve = entity as Curve;
        using var reactors = entity.GetPersistentReactorIds();
        return Wire.Element(new
        {
            type = entity.GetType().Name,
            handle = Handle(entity.ObjectId),
            layer = Handle(entity.LayerId),
            color = entity.ColorIndex,
            linetype = entity.LinetypeId.IsNull ? null : Handle(entity.LinetypeId),
            lineweight = entity.LineWeight.ToString(),
            closed = curve?.Closed,
            points = curve is null ? [] : Enumerable.Range(0, 17).Select(i => curve.PointAt(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 16)).Select(p => new[] { p.X, p.Y, p.Z }).ToArray(),
            metadata = new
            {
                reactors = reactors.Select(Handle).ToArray(),
                extension_dictionary = entity.ExtensionDictionary.IsNull ? null : Handle(entity.ExtensionDictionary),
                xdata = entity.XData?.Count ?? 0,
            },
        });
    }
}
