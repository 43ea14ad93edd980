using MapiBaseTypes;

namespace NanoCADBridge;

/// <summary>Native result codes: success is zero or above.</summary>
internal static class HResultExtensions
{
    internal static bool IsSuccess(hresult value) => (int)value >= 0;
}
