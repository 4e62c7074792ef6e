namespace Obtalix.Ui
{
    /// <summary>Shared video player window interface.</summary>
    public interface IVideoWindow
    {
        /// <summary>Plays a full course.</summary>
        void PlayCourse(int courseId, bool corner);
        /// <summary>Plays one video, optionally at a start time.</summary>
        void PlayVideo(int videoId, int? seconds, bool corner);
    }
}
