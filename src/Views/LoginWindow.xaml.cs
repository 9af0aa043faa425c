using System.Windows;
using System.Windows.Controls;
using ObtaZo.ViewModels;

namespace ObtaZo.Views;

public partial class LoginWindow : Window
{
    // Tracks the currently-hooked VM so we can unhook if the DataContext is ever swapped
    private LoginViewModel? _hookedVm;

    public LoginWindow()
    {
        InitializeComponent();
        // The DataContext can be set before or after loading, so both events try to hook. The
        // ReferenceEquals guard keeps handlers from being attached twice.
        Loaded += (_, _) => HookViewModel();
        DataContextChanged += (_, _) => HookViewModel();
    }

    // Wire up the VM's view-behaviour events once the DataContext is available.
    private void HookViewModel()
    {
        if (DataContext is not LoginViewModel vm || ReferenceEquals(vm, _hookedVm))
            return;
        _hookedVm = vm;

        vm.RequestClose += () =>
        {
            try
            {
                // Use DialogResult when this window is the active dialog; otherwise just close.
                if (IsActive && IsLoaded)
                    DialogResult = true;
                else
                    Close();
            }
            catch
            {
                // Setting DialogResult throws unless the window was opened with ShowDialog, so
                // this falls back to Close and ignores a second failure.
                try { Close(); } catch { }
            }
        };

        vm.ClearPasswordBoxesRequested += () =>
            Dispatcher.Invoke(() =>
            {
                PwdBox?.Clear();
                PwdBoxConfirm?.Clear();
            });
    }

    /// <summary>
    /// PasswordBox doesn't support WPF bindings (security design), so we wire
    /// its PasswordChanged event manually and forward to the ViewModel.
    /// </summary>
    private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PwdBox?.Password ?? "";
    }

    private void PwdBoxConfirm_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.ConfirmPassword = PwdBoxConfirm?.Password ?? "";
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && DataContext is LoginViewModel vm)
        {
            // Enter is consumed only when NextCommand can run. Otherwise it goes on to the focused
            // control.
            if (vm.NextCommand?.CanExecute(null) == true)
            {
                vm.NextCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
        base.OnPreviewKeyDown(e);
    }

    // Drag the window by clicking anywhere on it
    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is not down.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
