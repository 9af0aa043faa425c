/*
 * Shows an order confirmation view model and closes the window when the view model requests it.
 */
using System.Windows;
using ObtaZo.ViewModels;

namespace ObtaZo.Views;

public partial class OrderConfirmationWindow : Window
{
    public OrderConfirmationWindow(OrderConfirmationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.RequestClose += () => Close();
    }
}
