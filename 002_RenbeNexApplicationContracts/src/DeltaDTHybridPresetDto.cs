/*
 * Carries a named preset of five cold and five hot integer values, compared by value across all
 * eleven members.
 */
namespace RenbeNex.Application.Contracts;

public sealed record DeltaDTHybridPresetDto(
    string Name,
    int Cold0, int Cold1, int Cold2, int Cold3, int Cold4,
    int Hot0, int Hot1, int Hot2, int Hot3, int Hot4)
{
    /// <summary>
    /// Declaring these properties replaces the synthesized ones, and each starts from its
    /// same-named constructor parameter.
    /// </summary>
    public string Name { get; init; } = Name;
    public int Cold0 { get; init; } = Cold0;
    public int Cold1 { get; init; } = Cold1;
    public int Cold2 { get; init; } = Cold2;
    public int Cold3 { get; init; } = Cold3;
    public int Cold4 { get; init; } = Cold4;
    public int Hot0 { get; init; } = Hot0;
    public int Hot1 { get; init; } = Hot1;
    public int Hot2 { get; init; } = Hot2;
    public int Hot3 { get; init; } = Hot3;
    public int Hot4 { get; init; } = Hot4;
}
