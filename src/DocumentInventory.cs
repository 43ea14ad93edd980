/*
 * Fingerprints Model Space by hashing, in enumeration order, the 64-bit handle of each non-erased
 * object as eight little-endian bytes into one SHA-256, and returns the count and the uppercase
 * hex digest. The same handles in a different order give a different digest.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class DocumentInventory
{
    internal static object Fingerprint(BlockTableRecord model)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> handle = stackalloc byte[8];
        long visited = 0;
        foreach (ObjectId id in model)
        {
            if (id.IsErased || id.IsEffectivelyErased) continue;
            BinaryPrimitives.WriteInt64LittleEndian(handle, id.Handle.Value);
            sha.AppendData(handle);
            visited++;
        }
        return new
        {
            count = visited,
            sha256 = Convert.ToHexString(sha.GetHashAndReset())
        };
    }
}
