/*
 * Navigation argument for the classroom editor; a blank ClassroomId means new.
 */
namespace NorraVio.WinUI.Models
{
    public sealed class ClassroomEditorNavigationParameter
    {
        public bool IsNew => string.IsNullOrWhiteSpace(ClassroomId);

        public string? ClassroomId { set; get; }
    }
}
