/*
 * Keeps a running estimate of an inventory's serialized size and throws once it passes MaxBytes (8
 * × 1024 × 1024 = 8,388,608 bytes), before callers build the full response. Each Add serializes
 * one item with the shared wire options and adds its length. The static helpers create a fresh
 * budget per inventory and feed it ids, history contents, or pattern source items and suppressed
 * indices. The optional cancel callback runs before every item, so a long inventory can be
 * interrupted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    /// <summary>Bound and stream native verification inventories before protocol validation can copy them.</summary>
    internal sealed class ModelInventoryBudget
    {
        internal const long MaxBytes = 8L * 1024 * 1024;
        private readonly Action _cancel;
        /// <summary>
        /// Starts at 2 and adds 1 per item, matching array brackets and separators; for example, a
        /// single id that serializes to 10 bytes brings the total to 13.
        /// </summary>
        private long _bytes = 2;

        internal ModelInventoryBudget(Action? cancel = null) => _cancel = cancel ?? (() => { });

        internal void Add<T>(T value)
        {
            _cancel();
            _bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
            if (_bytes > MaxBytes)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED",
                "Native model verification inventory exceeds the actual8MiB byte budget.");
        }

        internal static void Ids(IEnumerable<McObjectId> ids, Action? cancel = null)
        {
            ModelInventoryBudget budget = new(cancel);
            foreach (McObjectId id in ids) budget.Add(id.ToString());
        }

        internal static List<McObjectId> History(Mc3dSolid body, Action? cancel = null)
        {
            cancel?.Invoke();
            // The history list is only measured against the budget and is then returned unchanged.
            List<McObjectId>? ids = body.GetPartContents(false);
            if (ids == null)
                throw new DomainException("HISTORY_UNAVAILABLE",
                    "Native model history inventory is unavailable.");
            Ids(ids, cancel);
            return ids;
        }

        internal static void Pattern(RectangularPatternFeature pattern, Action? cancel = null)
        {
            if (pattern.SourceItemsCount <= 0)
                throw new DomainException("MODEL_STATE_UNAVAILABLE",
                    "Native pattern has no source items.");
            ModelInventoryBudget budget = new(cancel);
            for (int i = 0; i < pattern.SourceItemsCount; i++)
            {
                cancel?.Invoke();
                McObjectId source = pattern.GetSourceItemFeature(i);
                budget.Add(source.ToString());
            }
            List<ArrayElementIndex>? suppressed = pattern.GetSuppressedElementsIndices();
            if (suppressed == null)
            {
                // A missing suppressed list still counts as a null entry, which costs 4 bytes plus
                // 1.
                budget.Add<object?>(null);
                return;
            }
            foreach (ArrayElementIndex index in suppressed) budget.Add(new[] { index.Index1,
                index.Index2 });
        }
    }
}
