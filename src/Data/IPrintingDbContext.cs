using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Printing.Data
{
    /// <summary>
    /// The printing tables, seen through their interfaces so the logic classes work for any key.
    /// </summary>
    public interface IPrintingDbContext<TKey> where TKey : struct, IEquatable<TKey>
    {
        IEntitySet<IPrintClient<TKey>> PrintClient { get; }
        IEntitySet<IPrintClientPrinter<TKey>> PrintClientPrinter { get; }
        IEntitySet<IPrintQueue<TKey>> PrintQueue { get; }
        IEntitySet<IPrinterSettings<TKey>> PrinterSettings { get; }

        int SaveChanges();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
