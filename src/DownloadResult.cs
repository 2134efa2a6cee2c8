using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;

namespace Talrenia.Printing.Server;

/// <summary>
/// Allows you to run logic after ExecuteResultAsync is called.
///
/// This can be needed if the file comes from a stream, but you want to dispose the stream
/// after the response is sent to the client.
/// </summary>
public class DownloadResult : FileStreamResult
{
    /// <summary>
    /// The stream is passed to the base result, which writes it to the response body.
    /// </summary>
    public DownloadResult(Stream fileStream, string contentType, Func<Task> onComplete) : base(fileStream, contentType)
    {
        OnComplete = onComplete;
    }

    public override async Task ExecuteResultAsync(ActionContext context)
    {
        await base.ExecuteResultAsync(context);

        // Runs only after the body has been written; if writing throws, OnComplete is skipped.
        await OnComplete();
    }
    
    public Func<Task> OnComplete { get; set; }
}
