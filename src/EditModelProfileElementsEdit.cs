using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>edit_model_profile_elements: removes elements Remove from and adds Add to the sketch of profile ProfileId; ElementsToken is the elements_token of its profile_elements read.</summary>
internal sealed class EditModelProfileElementsEdit : EditSpec
{
    public string ProfileId { get; init; } = "";
    public string ElementsToken { get; init; } = "";
    public ModelSketchElement[] Add { get; init; } = [];
    public string[] Remove { get; init; } = [];
}
