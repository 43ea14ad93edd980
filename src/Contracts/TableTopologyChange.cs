namespace NanoCAD.Contracts;

/// <summary>Rows or columns inserted into or deleted from a table, its size before and after, and how its formulas followed.</summary>
public sealed record TableTopologyChange(int operation_index, EntityRef source, string operation, int index, int count, int rows_before, int columns_before, int rows_after, int columns_after, string token, object[] formulas, string reference_policy, string evaluation);
