/*
 * The SignalR hub that print clients connect to. It admits only connections the PrintHub scheme
 * authenticates and passes each hub call, with its connection context, to the scoped
 * PrintHubLogic.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    /// <summary>
    /// The SignalR hub that print clients connect to with their token; PrintHubLogic does the work.
    /// </summary>
    [Authorize(AuthenticationSchemes = "PrintHub")]
    public class PrintHub : Hub
    {
        private readonly PrintHubLogic<Guid> logic;

        public PrintHub(PrintHubLogic<Guid> logic)
        {
            this.logic = logic;
        }

        public Task<string> RegisterPrinters(RegisterPrintersData data) => logic.RegisterPrinters(Context, data);

        public Task RunPrintJobs() => logic.RunPrintJobs(Context);

        public Task SetPrintJobStatus(PrintJobResult result) => logic.SetPrintJobStatus(Context, result);

        /// <summary>
        /// Lets PrintHubLogic drop this connection's printers before the base handler runs; the
        /// disconnect test expects them to leave ClientPrinters.
        /// </summary>
        public override Task OnDisconnectedAsync(Exception? exception)
        {
            logic.OnDisconnected(Context);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
