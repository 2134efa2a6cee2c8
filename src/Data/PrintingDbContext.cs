/*
 * Builds the EF Core model from Identity's schema plus the four printing entities, and exposes
 * those tables through IPrintingDbContext<Guid> as EntitySet wrappers. Logic written against the
 * interfaces can therefore query and add the concrete entities.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Printing.Data
{
    /// <summary>
    /// The server's database: Identity's users and the printing tables.
    /// </summary>
    public class PrintingDbContext : IdentityDbContext<IdentityUser>, IPrintingDbContext<Guid>
    {
        public PrintingDbContext(DbContextOptions<PrintingDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Identity's model is configured first; without the base call its user tables would be
            // unmapped.
            base.OnModelCreating(builder);
            builder.Entity<PrintClient>();
            builder.Entity<PrintClientPrinter>();
            builder.Entity<PrintQueue>();
            builder.Entity<PrinterSettings>();
        }

        /// <summary>
        /// Each access builds a new wrapper over the same DbSet. Entities added through it are
        /// tracked by this context and written by its SaveChanges.
        /// </summary>
        IEntitySet<IPrintClient<Guid>> IPrintingDbContext<Guid>.PrintClient => new EntitySet<IPrintClient<Guid>, PrintClient>(Set<PrintClient>());
        IEntitySet<IPrintClientPrinter<Guid>> IPrintingDbContext<Guid>.PrintClientPrinter => new EntitySet<IPrintClientPrinter<Guid>, PrintClientPrinter>(Set<PrintClientPrinter>());
        IEntitySet<IPrintQueue<Guid>> IPrintingDbContext<Guid>.PrintQueue => new EntitySet<IPrintQueue<Guid>, PrintQueue>(Set<PrintQueue>());
        IEntitySet<IPrinterSettings<Guid>> IPrintingDbContext<Guid>.PrinterSettings => new EntitySet<IPrinterSettings<Guid>, PrinterSettings>(Set<PrinterSettings>());
    }
}
