/*
 * Exposes the print service's HTTP endpoints under api/Print/{action}. Each endpoint forwards to
 * the scoped PrintControllerLogic, passing the request's HttpContext and cancellation token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    /// <summary>
    /// The HTTP side of the print service; PrintControllerLogic does the work.
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class PrintController : ControllerBase
    {
        private readonly PrintControllerLogic<Guid, IdentityUser> logic;

        public PrintController(PrintControllerLogic<Guid, IdentityUser> logic)
        {
            this.logic = logic;
        }

        /// <summary>
        /// Carries no [Authorize], so it answers without a token.
        /// </summary>
        [HttpGet]
        public ActionResult Ping() => logic.Ping();

        [HttpGet]
        public Task<ActionResult> GetPrintServiceInstaller(CancellationToken cancellationToken) => logic.GetPrintServiceInstaller(HttpContext, cancellationToken);

        [HttpPost]
        public Task<TokenResult> GetToken(GetTokenData data, CancellationToken cancellationToken) => logic.GetToken(data, HttpContext, cancellationToken);

        /// <summary>
        /// Only requests that the PrintHub scheme authenticates reach this action; the tests send
        /// the token as a Bearer header together with an X-Version header.
        /// </summary>
        [HttpGet]
        [Authorize(AuthenticationSchemes = "PrintHub")]
        public Task<ActionResult> DownloadPrintJob([FromQuery] DownloadPrintJobData data, CancellationToken cancellationToken) => logic.DownloadPrintJob(data, HttpContext, cancellationToken);
    }
}
