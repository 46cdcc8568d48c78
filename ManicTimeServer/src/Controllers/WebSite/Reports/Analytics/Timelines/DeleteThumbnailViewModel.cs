/*
 * Carries the environment and screenshot URL that a thumbnail delete request names.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines
{
    public class DeleteThumbnailViewModel
    {
        public string EnvironmentId { get; set; }

        /// <summary>The screenshot's URL.</summary>
        public string Image { get; set; }
    }
}
