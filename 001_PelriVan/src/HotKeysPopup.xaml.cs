/*
 * Shows a popup grid that pairs keys with functions parsed from text lines, and closes on confirm
 * or escape keys. The constructor parses the lines into keyMappings and a row count, then
 * ArrangeLabels lays them out column by column. Opening the popup attaches a keyboard behavior
 * whose KeyUp handler calls OnOkClicked, and closing detaches it. The _closing flag stops repeated
 * key presses from starting more than one close.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Plugin.Maui.KeyListener;
using System.Collections.Generic;
using static PelriVan.Global;

namespace PelriVan;

public partial class HotKeysPopup : Popup
{
    /// <summary>
    /// Key and action text pairs in input order; ArrangeLabels reads them by a running index to
    /// fill the grid.
    /// </summary>
    private readonly List<(string Key, string Action)> keyMappings = [];
    private readonly KeyboardBehavior keyboardBehavior;
    /// <summary>
    /// Data rows per column pair, not counting the header row.
    /// </summary>
    private readonly int rows;
    private bool _closing = false;

    public HotKeysPopup(string[] keyMap)
    {
        InitializeComponent();

        keyboardBehavior = new KeyboardBehavior();

        rows = 10;

        foreach (string line in keyMap)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            // A line that splits into exactly two parts is a mapping, such as "F1;Help". Any other
            // line is tried as a row count, so a line with two semicolons lands there and adds
            // nothing unless its first part is a number.
            string[] parts = line.Split(';');

            if (parts.Length == 2) // Handle key mappings
            {
                keyMappings.Add((parts[0].Trim(), parts[1].Trim()));
            }
            else // Handle row count
            {
                // One is added to the parsed value, so "12" gives 13 data rows per column. A later
                // count line overrides an earlier one, because rows is only read after every line
                // is parsed.
                if (int.TryParse(parts[0], out int parsedRows))
                    rows = parsedRows + 1;
            }
        }

        ArrangeLabels(); // Arrange columns dynamically
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        Safe(GetType().Name, async () =>
        {
            await Task.Delay(50);
            // Removing the handler before adding it keeps OnKeyUp subscribed once, even if Opened
            // fires again.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);
        });
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        Safe(GetType().Name, async () =>
        {
            // Detaching both the handler and the behavior means a closed popup no longer reacts to
            // key presses.
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
        });
    }

    private void OnKeyUp(object sender, KeyPressedEventArgs args)
    {
        Safe(GetType().Name, async () =>
        {
            // Only the topmost popup handles keys.
            if (!IsTopmostPopup(this))
                return;

            // Enter, Y, At and Power all mark the event Handled and close the popup.
            if (args.Key == KeyboardKeys.Enter || args.Key == KeyboardKeys.Y ||
                args.Key == KeyboardKeys.At || args.Key == KeyboardKeys.Power)
            {
                args.Handled = true;
                OnOkClicked(sender, EventArgs.Empty);
            }

            // Escape takes the same close path, so both branches end in the one guarded close.
            if (args.Key == KeyboardKeys.Escape)
            {
                args.Handled = true;
                OnOkClicked(sender, EventArgs.Empty);
            }
        });
    }

    private void ArrangeLabels()
    {
        Safe(GetType().Name, async () =>
        {
            if (keyMappings.Count == 0) return;

            // Column pairs are rounded up; for example, 23 mappings with 10 rows give 3 pairs,
            // that is 6 grid columns and 11 grid rows including the header.
            int columns = (int)Math.Ceiling((double)keyMappings.Count / rows);

            // Define columns dynamically
            for (int col = 0; col < columns * 2; col++)
                keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Define rows dynamically
            for (int row = 0; row <= rows; row++)
                keyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // This index is shared across all pairs, so filling is column-major: pair 0 takes
            // mappings 0–9, pair 1 takes 10–19, and the last pair takes 20–22.
            int index = 0;

            for (int col = 0; col < columns; col++)
            {
                // Each pair uses two grid columns, key then function; for example, pair 2 uses
                // columns 4 and 5.
                int keyColumn = col * 2;
                int actionColumn = col * 2 + 1;

                // Header Row
                Label keyHeader = new()
                {
                    Text = "Key(s)",
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.White,
                    TextDecorations = TextDecorations.Underline,
                    Margin = new Thickness(0, 0, 10, 5)
                };

                Label actionHeader = new()
                {
                    Text = "Function",
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.White,
                    TextDecorations = TextDecorations.Underline,
                    Margin = new Thickness(0, 0, 20, 5)
                };

                // Row 0 of every pair holds the headers, so the data rows are placed from grid row
                // 1 onward.
                Grid.SetRow(keyHeader, 0);
                Grid.SetColumn(keyHeader, keyColumn);
                keyGrid.Children.Add(keyHeader);

                Grid.SetRow(actionHeader, 0);
                Grid.SetColumn(actionHeader, actionColumn);
                keyGrid.Children.Add(actionHeader);

                // Data Rows
                for (int row = 0; row < rows && index < keyMappings.Count; row++, index++)
                {
                    Label keyLabel = new()
                    {
                        Text = keyMappings[index].Key,
                        FontSize = 12,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Colors.White,
                        Margin = new Thickness(0, 0, 10, 0)
                    };

                    Label actionLabel = new()
                    {
                        Text = keyMappings[index].Action,
                        FontSize = 12,
                        TextColor = Colors.White,
                        Margin = new Thickness(0, 0, 20, 0)
                    };

                    Grid.SetRow(keyLabel, row + 1);
                    Grid.SetColumn(keyLabel, keyColumn);
                    keyGrid.Children.Add(keyLabel);

                    Grid.SetRow(actionLabel, row + 1);
                    Grid.SetColumn(actionLabel, actionColumn);
                    keyGrid.Children.Add(actionLabel);
                }
            }
        });
    }

    private async void OnOkClicked(object sender, EventArgs e)
    {
        Safe(GetType().Name, async () =>
        {
            // The flag is set before CloseAsync is awaited, so a second key press during the close
            // does nothing. The flag is never reset.
            if (!_closing)
            {
                _closing = true;
                await CloseAsync();
            }
        });
    }

}
