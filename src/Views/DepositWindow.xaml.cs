/*
 * A window that uses the DepositViewModel supplied by its caller as its data context; the close
 * button only closes the window.
 */
using System.Windows;
using ObtaZo.ViewModels;

namespace ObtaZo.Views
{
    public partial class DepositWindow : Window
    {
        public DepositWindow(DepositViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
