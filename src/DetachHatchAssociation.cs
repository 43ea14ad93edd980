namespace NanoCADBridge;

/// <summary>detach_hatch_association: the associative hatches keep their loops and stop following their boundary curves.</summary>
internal sealed class DetachHatchAssociation : EditSpec;
