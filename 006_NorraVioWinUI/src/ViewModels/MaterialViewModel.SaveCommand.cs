/*
 * Saves the current material, over the existing record when overwriting is allowed and an id is
 * present, otherwise as a new record. It then links the resulting id to a lesson-plan phase when a
 * phase item and return lesson are set. A linking failure does not undo the save: it sets a
 * failure flag and status text, and the id is still returned.
 */
using System;
using System.Threading.Tasks;

namespace NorraVio.WinUI.ViewModels
{
    /// <summary>
    /// ViewModel for creating and managing learning materials
    /// </summary>
    public sealed partial class MaterialViewModel : ViewModelBase
    {
        public async Task<string?> SaveAsync()
        {
            string materialId;
            if (CanOverwrite && !string.IsNullOrWhiteSpace(CurrentMaterialId))
            {
                materialId = await OverwriteCurrentMaterialAsync(CurrentMaterialId!);
            }
            else
            {
                materialId = await InsertNewMaterialAsync("Material saved as new material.");
            }

            // The flag is reset on every save so a failure from an earlier attempt does not
            // linger; only the catch below sets it again.
            _activityAttachmentFailed = false;
            if (!string.IsNullOrWhiteSpace(materialId) &&
                !string.IsNullOrWhiteSpace(_activityLessonPlanItemId) &&
                !string.IsNullOrWhiteSpace(ReturnLessonId))
            {
                try
                {
                    if (_activityLinker is null) throw new InvalidOperationException("Phase linking is unavailable.");
                    _activityLinker.Attach(ReturnLessonId, _activityLessonPlanItemId, materialId);
                    _contextManagerService?.NotifyLessonPhaseMaterialAttached(_activityLessonPlanItemId, materialId);
                }
                catch (Exception)
                {
                    _activityAttachmentFailed = true;
                    StatusText = SaveStatusText = "Activity saved. Its phase link could not be saved; reopen the lesson and attach the saved activity.";
                }
            }

            return materialId;
        }
    }
}
