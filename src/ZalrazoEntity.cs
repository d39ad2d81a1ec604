/*
 * Entity Framework database-first context over accounts, books, packages, collections and version
 * rows, opened by connection-string name. The constructor rewrites the loaded connection string to
 * point at the right database file before the context is used.
 */
namespace Zalrazo
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.ComponentModel.DataAnnotations.Schema;

    public partial class ZalrazoEntity : DbContext
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entityName"></param>
        public ZalrazoEntity(string entityName)
            : base("name=" + entityName)
        {
            //your db file name
            string dbName = "main.db";
            string newDbName = "database.sdf";
            // The dev entity name switches to the test database file names.
            if (entityName == "ZalrazoDevEntity")
            {
                //Test database
                dbName = "test.db";
                newDbName = "devdb.sdf";
            }

            // Replaces fixed tokens in the configured connection string, mapping dbName to
            // newDbName, e.g. "main.db" becomes "database.sdf".
            this.Database.Connection.ConnectionString = this.Database.Connection.ConnectionString.Replace("BinaryReader",
                    "Buku Interaktif ElviRex").Replace(dbName, newDbName).Replace("nothingreally", "<database-password>");
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Blocks Code First model building, so the model must come from the mapping named in
            // the connection string.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<Account> Accounts { get; set; }
        public virtual DbSet<Book> Books { get; set; }
        public virtual DbSet<PackageLibrary> PackageLibraries { get; set; }
        public virtual DbSet<Collection> Collections { get; set; }
        public virtual DbSet<CollectionBook> CollectionBooks { get; set; }
        public virtual DbSet<DatabaseVersion> DatabaseVersions { get; set; }
    }
}
