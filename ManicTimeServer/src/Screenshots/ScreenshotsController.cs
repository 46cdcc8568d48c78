/*
 * Serves the bytes of screenshot and thumbnail files, to signed-in users only, at the URLs built
 * by ScreenshotsControllerHelper.GetFileUrl. The helper checks the name and access and reads the
 * file; this controller turns its result into a response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Answers the screenshot and thumbnail URLs of the screenshot lists.</summary>
[Route("ui-api/screenshots")]
public class ScreenshotsController : Controller
{
    private readonly ScreenshotsControllerHelper _screenshotsControllerHelper;

    public ScreenshotsController(ScreenshotsControllerHelper screenshotsControllerHelper)
    {
        _screenshotsControllerHelper = screenshotsControllerHelper;
    }

    [Authorize]
    [HttpGet("{environmentId}/{fileName}")]
    public async Task<IActionResult> Get(string environmentId, string fileName, CancellationToken cancellationToken)
    {
        var result = await _screenshotsControllerHelper.GetImageStream(environmentId, fileName, cancellationToken);
        // A helper error answers with its own status and message. A result with neither error nor
        // stream means no file and answers 404.
        if (result.Error?.StatusCode != null)
            return StatusCode(result.Error.StatusCode.Value, result.Error.ErrorMessage);
        if (result.ImageStream == null)
            return NotFound();
        // The helper maps "jpg" to "jpeg", so the type becomes "image/jpeg".
        return File(result.ImageStream.ToArray(), "image/" + result.Extension);
    }
}
