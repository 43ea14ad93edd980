// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
namespace Teigha.DatabaseServices;

/// <summary>A 3D solid body.</summary>
public class Solid3d : Entity
{
    public Solid3d() { }
}
