using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    /// <summary>
    /// `IPrintHelper` is the contract of the print service, parameterized by a generic type `TKey`.
    /// The `TKey` represents the type of the primary key used by the printing entities.
    /// </summary>
    /// <typeparam name="TKey">The type of the primary key used by the printing entities.</typeparam>
    public interface IPrintHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// The options for the print helper.
        /// </summary>
        /// <value>Gets or sets the print helper options.</value>
        public PrintHelperOptions Options { get; init; }

        /// <summary>
        /// The user name of the user.
        /// </summary>
        /// <value>Gets or sets the user name of the user.</value>
        public string UserName { get; set; }

        /// <summary>
        /// Deletes a blob from the container.
        /// </summary>
        /// <param name="IDPrintQueue">The key of the blob.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task Delete(TKey IDPrintQueue, CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads a blob from the container.
        /// </summary>
        /// <param name="IDPrintQueue">The key of the blob.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task<Stream> Download(TKey IDPrintQueue, CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads a file from the container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="FileName">The key of the blob.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task<DownloadFileResult> DownloadFile(string container, string FileName, CancellationToken cancellationToken = default);

        /// <summary>
        /// The BlobContainerClient for the container.
        /// </summary>
        /// <returns>Returns the BlobContainerClient instance.</returns>
        public Azure.Storage.Blobs.BlobContainerClient GetBlobContainerClient();

        /// <summary>
        /// Gets the printer for the specified user.
        /// </summary>
        /// <param name="reportType">The report type.</param>
        /// <param name="UserName">The user name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task<GetPrinterResult<TKey>> GetPrinter(string reportType = null, string UserName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the printers for the specified user.
        /// </summary>
        /// <param name="reportType">The report type.</param>
        /// <param name="UserName">The user name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task<List<GetPrinterResult<TKey>>> GetPrinters(string reportType = null, string UserName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Lists the files in the specified container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="prefix">The prefix.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task<List<string>> ListFiles(string container, string prefix = "", CancellationToken cancellationToken = default);

        /// <summary>
        /// Prints a job.
        /// </summary>
        /// <param name="ConnectionId">The connection ID.</param>
        /// <param name="IDPrintQueue">The key of the print queue.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task PrintJob(string ConnectionId, TKey IDPrintQueue, CancellationToken cancellationToken = default);

        /// <summary>
        /// Prints the Telerik report.
        /// </summary>
        /// <param name="printer">The printer.</param>
        /// <param name="reportName">The report name.</param>
        /// <param name="parameters">The parameter collection.</param>
        /// <param name="copies">The number of copies.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task PrintTelerikReport(GetPrinterResult<TKey> printer, string reportName, Telerik.Reporting.ParameterCollection parameters, short copies = 1, CancellationToken cancellationToken = default);

        /// <summary>
        /// Processes the print jobs.
        /// </summary>
        /// <param name="MachineName">The machine name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task ProcessPrintJobs(string MachineName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Uploads a blob to the container.
        /// </summary>
        /// <param name="IDPrintQueue">The key of the blob.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task that represents the asynchronous operation.</returns>
        public Task Upload(TKey IDPrintQueue, Stream stream, CancellationToken cancellationToken = default);
    }
}
