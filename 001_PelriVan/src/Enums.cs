/*
 * Declares three enums for display modes, print actions and view types, each numbered
 * consecutively from zero.
 */
namespace PelriVan;

public enum DisplayModes
{
    PatPlusAll = 0,
    PatPlusPre = 1,
    PatPlusPost = 2,
    PatPlusPreWhenPost = 3,
    SingleScan = 4,
}

public enum PrintAction
{
    Print = 0,
    Preview = 1,
    SavePDF = 2,
    Share = 3,
    Cancel = 4,
}

public enum ViewType
{
    Delta = 0,
    Left = 1,
    Right = 2,
    DT = 3,
    BarDelta = 4,
    BarDT = 5,
}
