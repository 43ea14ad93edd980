/*
 * Plans and applies a native row or column insert or delete on a drawing table in two phases.
 * Build maps every retained cell to its final coordinates and remaps or substitutes each formula.
 * It then walks the formula reference graph of the final table, rejects cycles and unsupported
 * cell types, and checks the receipt size, all before anything is written. Apply reruns Build,
 * performs the native edit, writes the inserted literal cells and rewrites any formula the native
 * edit did not map to its planned meaning. It then captures the table again and compares every
 * retained cell, size and formula against the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCADBridge;

// Native insert/delete editing over the table token and retained cell/range/override/formula
// state. Structural A1 mapping: relative and dollar anchors move; inserted ranges expand and
// partially deleted ranges contract; fully removed references require explicit replacements.
// External values are never substituted.
internal static class CadTableTopologyEditor {
    /// <summary>
    /// Both the pre-write size estimate and the final receipt carry this text, so the two serialize
    /// the same policy.
    /// </summary>
    private const string ReferencePolicy = "retained_native_cell_identity; structural_A1_mapping_moves_relative_and_dollar_anchors; inserted_ranges_expand_and_partial_deleted_ranges_contract; removed_references_require_explicit_final_coordinate_replacements";
    private const string Evaluation = "native_Table_only; caches_display_text_and_auto_scale_observed_after_native_layout; no_external_value_substitution_or_evaluation_claim";
    private static bool Exact(object? a, object? b) => CadTableFormulaEditor.Exact(a, b);
    /// <summary>
    /// Maps one coordinate on the edited axis. Insert at index 2, count 3: 1 stays 1 and 2 becomes
    /// 5. Delete at index 2, count 3: 1 stays 1, 2 through 4 return null as removed, and 5 becomes
    /// 2. The long cast keeps index + count from overflowing, and the checked add throws
    /// OverflowException when a shifted coordinate passes int.MaxValue.
    /// </summary>
    private static int? Map(int value, bool insert, int index, int count)
        => insert || value < index || value >= (long)index + count ? insert && value >= index ? checked(value + count) : !insert && value >= (long)index + count ? value - count : value : (int?)null;
    /// <summary>
    /// Only the axis named by plan.Rows is mapped and the other coordinate passes through, so a
    /// null component means the cell sits in a deleted row or column.
    /// </summary>
    private static (int? row, int? column) MapCell(
        CadTableEditingReader.CellValue cell, Plan plan)
        => (plan.Rows ? Map(cell.row, plan.Insert, plan.Index, plan.Count) : cell.row,
            plan.Rows ? cell.column : Map(cell.column, plan.Insert, plan.Index, plan.Count));
    /// <summary>
    /// Maps a merged range corner by corner on the edited axis. Inserting inside a range grows it
    /// because the top stays and the bottom shifts: rows 1 to 3 with two rows inserted at 2 become
    /// rows 1 to 5.
    /// </summary>
    private static NanoCAD.Contracts.TableCellRangeSpec? MapRange(
        NanoCAD.Contracts.TableCellRangeSpec? range, Plan plan)
    {
        if (range is null) return null;
        int? topRow = plan.Rows ? Map(range.TopRow, plan.Insert, plan.Index, plan.Count) : range.TopRow;
        int? bottomRow = plan.Rows ? Map(range.BottomRow, plan.Insert, plan.Index, plan.Count) : range.BottomRow;
        int? leftColumn = plan.Rows ? range.LeftColumn : Map(range.LeftColumn, plan.Insert, plan.Index, plan.Count);
        int? rightColumn = plan.Rows ? range.RightColumn : Map(range.RightColumn, plan.Insert, plan.Index, plan.Count);
        // If any corner falls in a deleted band, the whole range maps to null.
        return topRow is null || bottomRow is null || leftColumn is null || rightColumn is null
            ? null : new NanoCAD.Contracts.TableCellRangeSpec(topRow.Value, leftColumn.Value, bottomRow.Value, rightColumn.Value);
    }
    /// <summary>
    /// One retained formula cell: its original cell and content, its final row and column, the
    /// formula text planned for it, and whether it was "replaced", "preserved" or "remapped".
    /// </summary>
    private sealed record Formula(
        CadTableEditingReader.CellValue Cell, CadTableEditingReader.ContentValue Value,
        int Row, int Column, string Planned, string Action);
    /// <summary>
    /// Everything Apply needs from planning. Formulas stays empty while Build works and is filled
    /// by the with-expression at the end.
    /// </summary>
    private sealed record Plan(
        CadTableEditingReader.Snapshot Before, JsonElement Metadata, bool Rows,
        bool Insert, int Index, int Count, int FinalRows, int FinalColumns, Formula[] Formulas);
    /// <summary>
    /// Every check here runs against the unchanged table and fails through Need before any native
    /// write, so a rejected request leaves the table as it was.
    /// </summary>
    private static Plan Build(Teigha.DatabaseServices.Table table,
        NanoCAD.Contracts.TableEditingSpec edit, Teigha.DatabaseServices.Transaction tx,
        Action cancel)
    {
        CadTableEditingReader.Snapshot before = CadTableLifecycleEditor.CaptureEdit(table, edit, cancel);
        CadTableToken.Require(table, before, edit.TableToken, edit.Operation, cancel);
        JsonElement metadata = CadTableValueEditor.Metadata(table, tx, cancel);
        // The operation name alone selects axis and direction: a name ending in "_rows" edits rows
        // and any other edits columns. A name starting with "insert_" inserts and any other
        // deletes.
        bool rows = edit.Operation.EndsWith("_rows", StringComparison.Ordinal);
        bool insert = edit.Operation.StartsWith("insert_", StringComparison.Ordinal);
        // Final size example: 10 rows with a row delete of count 3 give FinalRows 7, and
        // FinalColumns stays unchanged.
        int index = edit.Index!.Value, count = edit.Count!.Value; Plan plan = new(before,
            metadata, rows, insert, index, count, before.Rows + (rows ? insert ? count : -count : 0),
            before.Columns + (!rows ? insert ? count : -count : 0), Array.Empty<Formula>());
        // Keyed by original, pre-edit coordinates, and ToDictionary throws on two replacements for
        // the same cell. Entries are removed as they are used, so leftovers can be detected.
        Dictionary<(int row, int column), NanoCAD.Contracts.TableFormulaReplacement> replacements =
            (edit.FormulaReplacements ?? Array.Empty<NanoCAD.Contracts.TableFormulaReplacement>())
                .ToDictionary(item => (item.Row, item.Column));
        List<Formula> formulas = new();
        // Each planned piece, starting with the snapshot and metadata, is added to this budget as
        // it is produced.
        ModelInventoryBudget budget = new(cancel); budget.Add(new { before, metadata });
        // Maps each final coordinate to the cell and content that will occupy it; inserted cells
        // have a null cell.
        Dictionary<NanoCAD.Contracts.TableFormulaReference, (CadTableEditingReader.CellValue?
            Cell, CadTableEditingReader.ContentValue? Value)> after = new();
        foreach (var retained in before.Cells)
        {
            cancel();
            var mapped = MapCell(retained, plan);
            if (mapped.row is null || mapped.column is null) continue;
            // Values is row-major with before.Columns entries per row.
            var value = before.Values[retained.row * before.Columns + retained.column];
            after.Add(new(mapped.row.Value, mapped.column.Value), (retained, value));
            // Deleted cells were skipped above, so formulas in removed rows or columns get no plan
            // entry.
            if (value?.formula is null) continue;
            // Only Long or Double formula cells are planned; any other formula storage aborts the
            // whole edit.
            CadTableEditingReader.Need(value.data_type is "Long" or "Double",
                "Structural formula editing requires ordinary numeric formula storage; " +
                "external/field/block content needs its owning adapter.",
                "UNSUPPORTED_TABLE_FORMULA");
            bool replaced = replacements.Remove((retained.row, retained.column),
                out NanoCAD.Contracts.TableFormulaReplacement? selected);
            if (replaced) CadTableEditingReader.Need(
                CadTableEditingReader.Anchor(retained) && retained.content_editable
                && retained.format_editable,
                "An explicit retained formula replacement needs an editable visible anchor.",
                "UNSUPPORTED_TABLE_CONTENT");
            // An explicit replacement takes precedence over automatic remapping, and its text is
            // used as given.
            string formulaText = replaced ? selected!.Formula
                : NanoCAD.Contracts.NativeTableFormula.RemapStructural(value.formula, rows,
                    insert, index, count, cancel);
            // Action is "preserved" when remapping returned exactly the stored text, for example
            // when all of a formula's references lie before the edited index.
            Formula item = new(retained, value, mapped.row.Value, mapped.column.Value, formulaText,
                replaced ? "replaced" : formulaText == value.formula ? "preserved" : "remapped");
            budget.Add(item); formulas.Add(item);
        }
        // A replacement still left here matched no retained formula cell, such as a deleted, empty
        // or literal cell, and the request is rejected.
        CadTableEditingReader.Need(replacements.Count == 0,
            "formula_replacements must select existing retained formula anchors, not " +
            "deleted, empty or literal cells.", "INVALID_ARGUMENT");
        if (insert)
        {
            // Values is indexed [a][b]. For a row insert, a is the offset inside the new rows and
            // b is the column; for a column insert, a is the row and b is the offset inside the
            // new columns.
            for (int a = 0; a < edit.Values!.Length; a++) for (int b = 0; b < edit.Values[a].Length; b++)
            {
                cancel();
                NanoCAD.Contracts.TableFormulaReference address = new(rows ? index + a : a, rows ? b : index + b);
                // New cells are modelled as Unitless String values with no formula, so formula
                // references into them are checked as text cells. An address that collides with a
                // retained cell makes Add throw.
                after.Add(address, (null, new("String", "Unitless",
                    NanoCAD.Contracts.Wire.Element(edit.Values[a][b]), null!, 0, 0, 1, false,
                    null!, null!, "Value", null, null)));
                budget.Add(address);
            }
        }
        // Final coordinates of every planned formula, used both as graph roots and to tell formula
        // cells from ordinary ones.
        Dictionary<NanoCAD.Contracts.TableFormulaReference, Formula> planned = formulas
            .ToDictionary(item => new NanoCAD.Contracts.TableFormulaReference(
                item.Row, item.Column));
        Dictionary<NanoCAD.Contracts.TableFormulaReference,
            NanoCAD.Contracts.TableFormulaReference[]> graph = new();
        Dictionary<NanoCAD.Contracts.TableFormulaReference, CadTableEditingReader.ContentValue?> ordinary = new();
        HashSet<NanoCAD.Contracts.TableFormulaReference> aggregation = new();
        // Depth-first walk from every planned formula. An address already in graph is skipped, so
        // each cell is examined once even when many formulas reference it.
        Stack<NanoCAD.Contracts.TableFormulaReference> work = new(planned.Keys);
        while (work.Count > 0)
        {
            cancel();
            NanoCAD.Contracts.TableFormulaReference address = work.Pop();
            if (graph.ContainsKey(address)) continue;
            // References are resolved against the final geometry, so a reference into a deleted
            // band or past the new size fails here.
            CadTableEditingReader.Need(after.TryGetValue(address, out var target),
                "A planned native formula reference is outside the final Table.",
                "CELL_OUT_OF_RANGE");
            // Inserted cells have no cell record and skip the anchor check; retained cells must
            // pass Anchor.
            CadTableEditingReader.Need(target.Cell is null
                || CadTableEditingReader.Anchor(target.Cell),
                "Formula references must address visible native merged anchors, not covered cells.",
                "INVALID_ARGUMENT");
            // A referenced cell without a planned formula is a leaf: it has no outgoing edges, and
            // its final value is kept for the type check below.
            if (!planned.TryGetValue(address, out Formula? formula))
            {
                graph.Add(address, Array.Empty<NanoCAD.Contracts.TableFormulaReference>());
                ordinary.Add(address, target.Value);
                budget.Add(address);
                continue;
            }
            // The planned text is parsed, then expanded against the final row and column counts.
            NanoCAD.Contracts.TableFormulaSyntax syntax =
                NanoCAD.Contracts.NativeTableFormula.Expand(
                    NanoCAD.Contracts.NativeTableFormula.Inspect(formula.Planned,
                        cancel), plan.FinalRows, plan.FinalColumns, cancel);
            // References listed as aggregate-only are set aside. Every other reference goes into
            // the aggregation set, whose members must be numeric below.
            HashSet<NanoCAD.Contracts.TableFormulaReference> aggregateReferences =
                (syntax.AggregateOnlyReferences ?? Array.Empty<
                    NanoCAD.Contracts.TableFormulaReference>()).ToHashSet();
            foreach (NanoCAD.Contracts.TableFormulaReference reference in syntax.References)
            {
                cancel();
                if (!aggregateReferences.Contains(reference)) aggregation.Add(reference);
                work.Push(reference);
            }
            graph.Add(address, syntax.References); budget.Add(new { key = address, syntax.References });
        }
        foreach (var pair in ordinary)
        {
            cancel();
            CadTableEditingReader.ContentValue? value = pair.Value;
            // Cells in the aggregation set must be non-null Long or Double. Aggregate-only cells
            // may also be empty, String or General, so inserted text cells can feed only aggregates.
            CadTableEditingReader.Need(aggregation.Contains(pair.Key)
                ? value is not null && value.data_type is "Long" or "Double"
                : value is null || value.data_type is "Long" or "Double" or "String" or "General",
                aggregation.Contains(pair.Key)
                    ? "Arithmetic structural references need retained numeric native cells; " +
                        "aggregate-only references may include ordinary empty/String cells."
                    : "Native aggregate references need ordinary scalar cells.",
                "UNSUPPORTED_TABLE_FORMULA");
        }
        // Cycle check over the same graph, rooted at the planned formulas.
        NanoCAD.Contracts.NativeTableFormula.RequireAcyclic(graph, planned.Keys, cancel);
        plan = plan with { Formulas = formulas.ToArray() };
        // Estimates the final receipt before writing, giving each formula entry double.MinValue as
        // its value and a 192-character reason. The whole must serialize to at most 212992 bytes;
        // otherwise the edit stops before any native change.
        CadTableEditingReader.Need(JsonSerializer.SerializeToUtf8Bytes(new
        {
            formulas = formulas.Select(item => new NanoCAD.Contracts.TableFormulaTopologyChange(item.Cell.row,
                item.Cell.column, item.Row, item.Column, item.Action, item.Value.formula!,
                item.Planned, item.Planned, item.Value.data_type, item.Value.unit_type,
                NanoCAD.Contracts.Wire.Element(double.MinValue),
                new string('X', 192))).ToArray(), reference_policy = ReferencePolicy,
            evaluated_values = Evaluation
        }, NanoCAD.Contracts.Wire.Json).Length <= 212992,
            "The complete formula-remapping receipt exceeds actual transport bytes; no native " +
            "structural write occurred.", "RESPONSE_LIMIT_EXCEEDED");
        return plan;
    }
    /// <summary>
    /// Runs the full planning and validation and discards the plan, so a request can be checked
    /// without writing.
    /// </summary>
    internal static void CheckSource(Teigha.DatabaseServices.Table table,
        NanoCAD.Contracts.TableEditingSpec edit, Teigha.DatabaseServices.Transaction tx,
        Action cancel) => Build(table, edit, tx, cancel);

    /// <summary>
    /// Compares formula meaning through SameMeaning. A missing formula compares unequal, and an
    /// UNSUPPORTED_TABLE_FORMULA failure during comparison is also treated as unequal; other
    /// exceptions still escape.
    /// </summary>
    private static bool Meaning(string wanted, string? actual, Action cancel)
    {
        if (actual is null) return false;
        try
        {
            return NanoCAD.Contracts.NativeTableFormula.SameMeaning(wanted, actual, cancel);
        }
        catch (NanoCAD.Contracts.DomainException exception)
        when (exception.Error.code == "UNSUPPORTED_TABLE_FORMULA") { return false; }
    }
    /// <summary>
    /// Row-major lookup matching the Values and CellOverrides layout.
    /// </summary>
    private static CadTableEditingReader.CellValue Cell(CadTableEditingReader.Snapshot snapshot,
        int row, int column) => snapshot.Cells[row * snapshot.Columns + column];
    /// <summary>
    /// Planning and all its checks precede the native write, formula repairs follow it, and
    /// readback comparisons run only after the layout is regenerated.
    /// </summary>
    internal static NanoCAD.Contracts.TableTopologyChange Apply(Teigha.DatabaseServices.Table table,
        NanoCAD.Contracts.TableEditingSpec edit, Teigha.DatabaseServices.Database db,
        Teigha.DatabaseServices.Transaction tx, Action cancel, int operationIndex,
        NanoCAD.Contracts.EntityRef source, List<string> warnings)
    {
        CadTableLifecycleEditor.CheckSource(table, edit, db, tx, cancel);
        // Build runs again here, so the plan reflects the table as it is at apply time.
        Plan plan = Build(table, edit, tx, cancel); CadTableEditingReader.Snapshot before = plan.Before;
        cancel();
        // Size is the height or width given to every inserted row or column; deletes take no size.
        if (plan.Insert) { if (plan.Rows) table.InsertRows(plan.Index, edit.Size!.Value, plan.Count);
            else table.InsertColumns(plan.Index, edit.Size!.Value, plan.Count); }
        else if (plan.Rows) table.DeleteRows(plan.Index, plan.Count);
        else table.DeleteColumns(plan.Index, plan.Count);
        // Inserted cells are written as Unitless strings with the requested text, and FontCoverage
        // must accept that text for the cell's text style.
        cancel(); if (plan.Insert) for (int a = 0; a < edit.Values!.Length; a++) for (int b = 0; b < edit.Values[a].Length; b++)
        {
            cancel(); int row = plan.Rows ? plan.Index + a : a; int column = plan.Rows ? b : plan.Index + b;
            // A protected new cell fails the edit after the native insert has already happened.
            CadTableEditingReader.Need(table.IsContentEditable(row, column) && table.IsFormatEditable(row, column),
                "Inserted native cells have protected content or formatting.", "UNSUPPORTED_TABLE_CONTENT");
            table.SetDataType(row, column, Teigha.DatabaseServices.DataType.String,
                Teigha.DatabaseServices.UnitType.Unitless);
            table.SetTextString(row, column, edit.Values[a][b]);
            FontCoverage.Require(tx, table.GetTextStyleId(row, column, 0), edit.Values[a][b]);
        }
        // Fail before readback if a protected planned formula was not remapped natively.
        foreach (Formula formula in plan.Formulas)
        {
            // Reads each planned formula at its final coordinates, content index 0.
            cancel(); string? written = table.GetFormula(formula.Row, formula.Column, 0);
            // Formulas whose stored meaning already equals the plan are left alone; only
            // mismatches are rewritten from the planned text.
            if (!Meaning(formula.Planned, written, cancel))
            {
                CadTableEditingReader.Need(table.IsContentEditable(formula.Row, formula.Column)
                    && table.IsFormatEditable(formula.Row, formula.Column),
                    "The native structural change did not remap a protected formula; its intended " +
                    "stored references remain unverified.", "NATIVE_TABLE_MISMATCH");
                table.SetFormula(formula.Row, formula.Column, 0,
                    NanoCAD.Contracts.NativeTableFormula.NativeExpression(
                        formula.Planned, cancel));
            }
        }
        // Layout and block regeneration run before capture, so readback sees the refreshed display
        // text and scale.
        cancel(); table.GenerateLayout(); cancel(); table.RecomputeTableBlock(true);
        cancel(); CadTableEditingReader.Snapshot after = CadTableLifecycleEditor.CaptureEdit(table, edit, cancel);
        // changed holds cells that had a formula before the edit, at original coordinates;
        // editedFormulas holds the planned formulas at final coordinates.
        var changed = before.Cells.Where(cell => before.Values[cell.row*before.Columns+cell.column]?.formula is not null)
            .Select(cell => (cell.row,cell.column)).ToArray();
        var editedFormulas = plan.Formulas.Select(item=>(item.Row,item.Column)).ToArray();
        CadTableFormulaField.Verify(plan.Metadata, CadTableValueEditor.Metadata(table,tx,cancel), before,
            after, changed, editedFormulas, cancel);
        // Emitted when any cell, before or after, carries a native formula field.
        if (before.Values.Any(value=>value?.native_formula_field is not null)
            || after.Values.Any(value=>value?.native_formula_field is not null))
            warnings?.Add("TABLE_FORMULA_FIELD_OBSERVATION: A native formula may use an actual local Field. " +
                "Its cell formula flag/expression, identity, actual owner path and readable code/evaluator/format/options " +
                "are observed and guarded. TableContent requires actual Table ownership and matching cell Field bindings. " +
                "A layout MText carrier requires the Table's actual exclusive anonymous block, member/owner identity and " +
                "matching MText.GetField()/cell FieldId; that block is not Table-owned. Its generated text cache may reflow; " +
                "stored Table cells and unrelated carrier metadata remain guarded. Private Field data and internal child-field " +
                "state have no complete public inventory and are not claimed complete; no external evaluator/value is substituted. Inspect the native schedule.");
        // Compares element by element with an absolute tolerance of 1e-8; arrays of different
        // length never match.
        static bool Near(double[] wanted, double[] actual) => wanted.Length == actual.Length
            && wanted.Zip(actual).All(pair => Math.Abs(pair.First - pair.Second) <= 1e-8);
        // Expected sizes on the edited axis. Heights 1, 2, 3 with two rows of Size 5 inserted at 1
        // give 1, 5, 5, 2, 3; deleting one row at 0 from 1, 2, 3 gives 2, 3. The other axis must
        // stay unchanged.
        double[] Sizes(double[] old, bool edited)
        {
            if (!edited) return old;
            List<double> sizes = old.ToList();
            if (plan.Insert) sizes.InsertRange(plan.Index, Enumerable.Repeat(edit.Size!.Value, plan.Count));
            else sizes.RemoveRange(plan.Index, plan.Count);
            return sizes.ToArray();
        }
        // Identity and common table state must be exactly as before the edit.
        CadTableEditingReader.Need(before.Identity == after.Identity
            && Exact(before.Common, after.Common), "Native structural editing changed retained " +
            "Table identity, owner, placement, style/defaults or readable owned metadata.",
            "NATIVE_TABLE_MISMATCH");
        CadTableEditingReader.Need(after.Rows == plan.FinalRows && after.Columns == plan.FinalColumns,
            "Native structural dimensions differ from the request.", "NATIVE_TABLE_MISMATCH");
        CadTableEditingReader.Need(Near(Sizes(before.RowHeights, plan.Rows), after.RowHeights)
            && Near(Sizes(before.ColumnWidths, !plan.Rows), after.ColumnWidths),
            "Native structural row/column sizes were clamped or another stored size changed.",
            "NATIVE_TABLE_MISMATCH");
        List<NanoCAD.Contracts.TableFormulaTopologyChange> formulaLog = new();
        var formulaCells = plan.Formulas.ToDictionary(item => (item.Cell.row, item.Cell.column));
        // Every retained cell is checked at its mapped position; cells in deleted bands are
        // skipped.
        foreach (CadTableEditingReader.CellValue cell in before.Cells)
        {
            cancel(); var mapped = MapCell(cell, plan); if (mapped.row is null || mapped.column is null) continue;
            int row = mapped.row.Value, column = mapped.column.Value;
            // Old and new indexes use the column count of their own snapshot, because a column
            // edit changes the row stride.
            int oldIndex = cell.row * before.Columns + cell.column, newIndex = row * after.Columns + column;
            CadTableEditingReader.CellValue expected = Cell(after, row, column);
            CadTableEditingReader.ContentValue? oldValue = before.Values[oldIndex], newValue = after.Values[newIndex];
            var expectedLocation = cell with { row = row, column = column, merged_range = MapRange(cell.merged_range, plan) };
            // Literal cells must keep their text. Formula cells take the observed text because
            // their display cache may change with the layout.
            expectedLocation = expectedLocation with { text = oldValue?.formula is null ? cell.text : expected.text };
            // The whole cell record, including protection and the mapped merged range, and the
            // override flags must match exactly.
            CadTableEditingReader.Need(Exact(expectedLocation, expected) && Exact(before.CellOverrides[oldIndex], after.CellOverrides[newIndex]),
                "Native structural editing changed a retained cell's literal text, merge/protection or stored appearance/override flags.",
                "NATIVE_TABLE_MISMATCH");
            // Non-formula contents must be unchanged field for field.
            if (oldValue?.formula is null) CadTableEditingReader.Need(Exact(oldValue, newValue),
                    "Native structural editing changed an independent retained raw scalar/type/unit/content-layout flag.", "NATIVE_TABLE_MISMATCH");
            else
            {
                // Every retained formula cell has an entry, because Build planned each one that
                // was not deleted.
                Formula projection = formulaCells[(cell.row, cell.column)];
                CadTableEditingReader.ContentValue value = newValue ?? throw new NanoCAD.Contracts.DomainException(
                    "NATIVE_TABLE_MISMATCH", "A retained native formula lost its content.", false, null);
                CadTableEditingReader.Need(value.formula is not null && Meaning(projection.Planned, value.formula, cancel),
                    "Native formula meaning differs from its structural plan or explicit replacement.", "NATIVE_TABLE_MISMATCH");
                // Only formula text, computed value, bit pattern, evaluation reason, content type,
                // formula field and scale may differ. Scale may differ only when auto-scaled both
                // before and after; all other content fields must equal the old ones.
                CadTableEditingReader.Need(Exact(oldValue with { formula = value.formula,
                    native_value = value.native_value, double_bits = value.double_bits,
                    evaluation_unavailable_reason = value.evaluation_unavailable_reason,
                    scale = oldValue.auto_scale && value.auto_scale ? value.scale : oldValue.scale,
                    native_content_type=value.native_content_type, native_formula_field=value.native_formula_field }, value),
                    "Native structural editing changed an unrequested formula datatype/unit/rotation/override/layout flag.",
                    "NATIVE_TABLE_MISMATCH");
                // Logged with original and final coordinates, old text, planned text and the text
                // actually stored.
                formulaLog.Add(new(cell.row,cell.column,row,column,projection.Action,oldValue.formula,projection.Planned,
                    value.formula,value.data_type,value.unit_type,value.native_value,value.evaluation_unavailable_reason));
                // Text that differs from the plan but has the same meaning passes, and is
                // reported.
                if (projection.Planned != value.formula) warnings?.Add("TABLE_FORMULA_NORMALIZED: Native structural formula text normalized while arithmetic/reference and dollar-anchor meaning remained checked.");
                if (value.evaluation_unavailable_reason is not null) warnings?.Add("TABLE_FORMULA_EVALUATION_UNVERIFIED: A retained structural formula has no observed finite native value. Read its actual expression/cache and inspect the Table; no external value was substituted.");
            }
        }
        // Each inserted cell must hold exactly one content whose text and value equal the requested
        // literal, typed String and Unitless, with no formula; it is merged only where it lies
        // inside a retained range that the insert grows.
        var ranges = before.Cells.Select(item => MapRange(item.merged_range, plan)).OfType<NanoCAD.Contracts.TableCellRangeSpec>().Distinct().ToArray();
        if (plan.Insert) for (int a = 0; a < edit.Values!.Length; a++) for (int b = 0; b < edit.Values[a].Length; b++)
        {
            cancel(); int row = plan.Rows ? plan.Index + a : a, column = plan.Rows ? b : plan.Index + b;
            CadTableEditingReader.CellValue cell = Cell(after, row, column);
            CadTableEditingReader.ContentValue? value = after.Values[row * after.Columns + column];
            NanoCAD.Contracts.TableCellRangeSpec? grown = ranges.FirstOrDefault(range => range.TopRow <= row && row <= range.BottomRow && range.LeftColumn <= column && column <= range.RightColumn);
            CadTableEditingReader.Need(cell.content_count == 1 && cell.merged_range == grown && cell.text == edit.Values[a][b]
                && value is not null && value.data_type == "String" && value.unit_type == "Unitless"
                && value.formula is null && value.native_value.GetString() == edit.Values[a][b],
                "Inserted native cells differ from their explicit literal matrix/type or planned merge, or unexpectedly acquired a formula.",
                "NATIVE_TABLE_MISMATCH");
        }
        warnings?.Add("NATIVE_TABLE_TOPOLOGY_CHANGED: Existing numeric inputs, explicit formats/layout/grids and stored formula meaning were retained through native row/column edits. Inspect actual formula caches and the readable engineering schedule. Legacy row-role datatype/unit defaults are unavailable; actual per-cell values/types/units stay observed. Recovery/Undo are not guaranteed.");
        NanoCAD.Contracts.TableTopologyChange log = new(operationIndex, source, edit.Operation, plan.Index,
            plan.Count, before.Rows, before.Columns, after.Rows, after.Columns, after.Token, formulaLog.ToArray(),
            ReferencePolicy, Evaluation);
        // This size check runs after the native write, unlike the one in Build, and against a
        // ceiling of 229376 bytes.
        CadTableEditingReader.Need(JsonSerializer.SerializeToUtf8Bytes(log, NanoCAD.Contracts.Wire.Json).Length <= 229376,
            "Actual native formula-remapping receipt exceeds transport bytes; retain the truthful owning write outcome.", "RESPONSE_LIMIT_EXCEEDED");
        return log;
    }
}
