/*
 * Hosts the main view bound to a new MainViewModel and stretches the window to the full work-area
 * height. Double-clicking a market in the tree view opens a separate ladder window for that
 * market. Closing this window shuts down the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaZo.ViewModels;
using ObtaZo.Views;

namespace ObtaZo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            
            // Ensure Top and Height are within work area
            Height = SystemParameters.WorkArea.Height;
            Top = SystemParameters.WorkArea.Top;
            
            // An explicit shutdown also ends the process when ladder windows are still open.
            Closed += (s, e) => Application.Current.Shutdown();
        }

        private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a node that is not a Market does nothing. Each double-click on a
            // market opens another independent ladder window.
            if (sender is TreeView treeView && treeView.SelectedItem is ObtaZo.Models.Market market)
            {
                var ladderView = new LadderWindow(market);
                ladderView.Show();
            }
        }
    }
}
