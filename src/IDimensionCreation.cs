namespace NanoCADBridge;

/// <summary>What every dimension create spec names: its dimension style, and the text that replaces the measurement (null shows it).</summary>
internal interface IDimensionCreation
{
    string DimensionStyle { get; }
    string? TextOverride { get; }
}
