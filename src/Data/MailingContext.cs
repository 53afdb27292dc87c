using Microsoft.EntityFrameworkCore;
using VallaLio.Business.Mailing.Domain.MailingContext;
using VallaLio.Seed.NLayer.Data;

namespace VallaLio.Business.Mailing.Data.Context
{
    /// <summary>
    /// The mailing unit of work on SQLite; the schema is created from the model when the file is new.
    /// </summary>
    public class MailingContext : DbContext, IDataContext
    {
        private readonly string connectionString;

        /// <summary>Uses the file Mailing.db in the working folder.</summary>
        public MailingContext() : this("Data Source=Mailing.db")
        {}

        public MailingContext(string connectionString)
        {
            this.connectionString = connectionString;
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MailContact>();
            modelBuilder.Entity<MailMessage>();
            modelBuilder.Entity<MailCampaign>();
            modelBuilder.Entity<MailDelivery>();
            modelBuilder.Entity<MailDeliveryLog>();
        }
    }
}
