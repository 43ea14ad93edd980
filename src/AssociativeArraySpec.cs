namespace NanoCADBridge;

/// <summary>associative_array: turns Handles into a rectangular associative array, or sets the grid of the one array Handles names.</summary>
internal sealed class AssociativeArraySpec : EditSpec
{
    public int Rows { get; init; } = 1;
    public int Columns { get; init; } = 1;
    public double RowSpacing { get; init; }
    public double ColumnSpacing { get; init; }
}
