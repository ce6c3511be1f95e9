/*
 * Wraps a Frame so callers can go back, go to the home page, or go to a classroom workspace,
 * passing the classroom id as the navigation parameter.
 */
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI;

public sealed class NavigationService
{
    private readonly Frame _frame;

    public NavigationService(Frame frame)
    {
        _frame = frame;
    }

    public bool CanGoBack => _frame.CanGoBack;

    /// <summary>
    /// Does nothing when there is no back history.
    /// </summary>
    public void GoBack()
    {
        if (_frame.CanGoBack)
        {
            _frame.GoBack();
        }
    }

    public void NavigateToHome()
    {
        _frame.Navigate(typeof(Views.HomePage));
    }

    public void NavigateToClassroom(string classroomId)
    {
        _frame.Navigate(typeof(ClassroomWorkspacePage), classroomId);
    }
}
