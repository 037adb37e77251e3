using System.Windows;

namespace BacsetEasy;

public partial class BacnetTableWindow : Window
{
    /// <summary>
    /// The grid shows the main window's own collection, so live refresh updates both tables.
    /// </summary>
    public BacnetTableWindow(IEnumerable<BacnetPointValue> points)
    {
        InitializeComponent();
        PointsGrid.ItemsSource = points;
    }
}
