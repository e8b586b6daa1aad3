/*
 * WPF user control code-behind; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace SchoolMS.App.Views;

public partial class StudentImportDialogView : UserControl
{
    public StudentImportDialogView()
    {
        InitializeComponent();
    }
}
