/*
 * Defines named choices for a dialog's icon and for the button result that a dialog reports.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlvaLix
{
    public enum SqDialogIcon
    {
        None,
        Information,
        Warning,
        Question,
        Error
    }

    public enum SqDialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }
}
