/*
 * Immutable record describing one test, compared by value like any positional record.
 */
namespace RenbeNex.Application.Contracts;
/// <summary>
/// A_Axis and B_Axis are bytes, so each holds 0 to 255; the neutral state and both parts each carry
/// name, text, image URL and audio URL.
/// </summary>
public sealed record RomSettingsTD(
    Guid Id,
    string TestName,
    string TestDescription,
    string TestAbv,

    byte A_Axis,
    byte B_Axis,

    string NeutralName,
    string NeutralText,
    string NeutralImgURL,
    string NeutralAudioURL,

    string Part1Name,
    string Part1Text,
    string Part1ImgURL,
    string Part1AudioURL,

    string Part2Name,
    string Part2Text,
    string Part2ImgURL,
    string Part2AudioURL,

    string ChartImgURL
    );
