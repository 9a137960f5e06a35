/*
 * The main window. Its views are the DataTemplates in MainWindow.xaml; this code only carries the
 * account password between the PasswordBox, which cannot be bound, and the selected account.
 */
using System.Windows;
using System.Windows.Controls;
using EvroDor.ViewModels;

namespace EvroDor;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void PasswordBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ((PasswordBox)sender).Password = (e.NewValue as SipAccountEditModel)?.Password ?? "";
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        if (box.DataContext is SipAccountEditModel account)
            account.Password = box.Password;
    }
}
