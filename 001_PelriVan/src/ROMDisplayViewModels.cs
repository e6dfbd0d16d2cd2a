using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelriVan;

/// <summary>
/// One of the three test panels under the dials of ROMDisplay.
/// </summary>
public class ROMDisplayTestPanelVM : ObservableObject
{
    private string testName = "";
    private string part1Name = "";
    private string part2Name = "";

    public string TestName { get => testName; set => SetProperty(ref testName, value); }
    public string Part1Name { get => part1Name; set => SetProperty(ref part1Name, value); }
    public string Part2Name { get => part2Name; set => SetProperty(ref part2Name, value); }

    /// <summary>
    /// The Normal row, then one row per shown result.
    /// </summary>
    public ObservableCollection<ROMDisplayDataRowVM> Rows { get; } = [];
}

/// <summary>
/// A panel row: part 1 reading, label (Normal or date), part 2 reading.
/// </summary>
public class ROMDisplayDataRowVM
{
    public string Left { get; set; } = "";
    public string Center { get; set; } = "";
    public string Right { get; set; } = "";
    public Color RowColor { get; set; } = Colors.Transparent;
}

/// <summary>
/// An entry of ROMDisplay's result list; the colours mark the results shown on the dials.
/// </summary>
public class ROMDisplayResultItemVM(ROMProcedureResult result) : ObservableObject
{
    private Color rowColor = Colors.Transparent;
    private Color textColor = Colors.White;

    public ROMProcedureResult Result { get; } = result;
    public string DisplayText => Result.procedureDateTime.ToString("g");
    public Color RowColor { get => rowColor; set => SetProperty(ref rowColor, value); }
    public Color TextColor { get => textColor; set => SetProperty(ref textColor, value); }
}
