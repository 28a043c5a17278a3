/*
 * Ticket-creation form. When it loads, it fills the department list from the API and preselects
 * the first entry. On send, it checks the inputs, posts the ticket and returns to the ticket list
 * on success. Both a successful send and the back button open a fresh TicketsView in the shell's
 * secondary area, and errors from loading or sending appear in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class NewTicketView : System.Windows.Controls.UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;

    public NewTicketView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += async (_, _) =>
        {
            try
            {
                var departments = await _state.Api.TicketDepartmentsAsync();
                DepartmentBox.ItemsSource = departments.Departments;
                // An index of -1 leaves nothing selected when the list is empty, so Send then
                // refuses for lack of a department.
                DepartmentBox.SelectedIndex = departments.Departments.Count > 0 ? 0 : -1;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(LocalizationService.PublicText(ex.Message));
            }
        };
    }

    private async void Send_Click(object o, RoutedEventArgs e)
    {
        if (DepartmentBox.SelectedItem is not Models.TicketDepartment department
            || string.IsNullOrWhiteSpace(SubjectBox.Text)
            || string.IsNullOrWhiteSpace(MessageTextBox.Text))
        {
            System.Windows.MessageBox.Show(LocalizationService.Current.Text("tickets.required", "Department, subject and message are required."), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Priority comes from the chosen item's Tag. With no selection or no tag, it falls back to
        // Medium.
        var priority = (PriorityBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Medium";
        // Disabled while the request runs to block repeat submissions. The finally block
        // re-enables it whether the send succeeded or failed.
        SendButton.IsEnabled = false;
        try
        {
            var response = await _state.Api.CreateTicketAsync(
                department.Id,
                SubjectBox.Text.Trim(),
                priority,
                MessageTextBox.Text.Trim());
            // An unsuccessful response is turned into an exception so its message reaches the same
            // error box as network failures.
            if (!response.Success)
                throw new Exception(response.Message);
            _shell.NavigateSecondary(new TicketsView(_state, _shell));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(LocalizationService.PublicText(ex.Message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void Back_Click(object s, RoutedEventArgs e) => _shell.NavigateSecondary(new TicketsView(_state, _shell));
}
