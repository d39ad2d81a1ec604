/*
 * Brings a local database schema up to ExpectedVersion by running numbered groups of SQL scripts
 * in order. UpdateToVersion picks a connection name from the database argument. For each version
 * above the one passed in, it runs that version's scripts from Scripts inside a transaction of
 * their own. Each group after the first ends by writing its number into the DatabaseVersion row
 * with Id 1, which group 1 creates, so a committed group also records its progress. A new version
 * needs a new script list, an entry in Scripts and a higher ExpectedVersion.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Zalrazo.Utilities
{
    public static class DatabaseVersionHelper
    {
        /// <summary>
        /// Must equal the highest key in Scripts, because the loop asks Scripts for every number up
        /// to this value.
        /// </summary>
        private const int ExpectedVersion = 9;

        /// <summary>
        /// A version of 0 means no schema version is known and runs every group from 1, while any
        /// version at or above ExpectedVersion returns at once. For example, version 6 runs groups
        /// 7, 8 and 9, each committed separately.
        /// </summary>
        public static void UpdateToVersion(string database, int version = 0)
        {
            if (version != 0 && version >= ExpectedVersion)
            {
                Log.Instance.Info("Local database is up to date.");
                return;
            }

            Log.Instance.Info("Updating local database from version " + version + " to version " + ExpectedVersion);

            // Any value other than "live" selects the development connection name.
            string entityName = (database == "live") ? "ZalrazoEntity" : "ZalrazoDevEntity";

            using (ZalrazoEntity entity = new ZalrazoEntity(entityName))
            {
                for (int i = version + 1; i <= ExpectedVersion; i++)
                {
                    try
                    {
                        using (var transaction = entity.Database.BeginTransaction())
                        {
                            foreach (string script in Scripts[i])
                            {
                                try
                                {
                                    entity.Database.ExecuteSqlCommand(script);
                                }
                                catch (Exception e)
                                {
                                    string log = "Script on " + database + " db = " + script + "; Exception = " + e;
                                    Log.Instance.Error(e, log);
                                    // This rolls back only the current version's group and then
                                    // returns, so later versions are not attempted and groups
                                    // committed earlier stay applied.
                                    transaction.Rollback();
                                    return;
                                }
                            }

                            try
                            {
                                transaction.Commit();
                            }
                            catch (Exception e)
                            {
                                // Unlike a script failure, a failed commit is only logged, and the
                                // loop goes on to the next version.
                                string log = "Commit " + database + " db exception = " + e;
                                Log.Instance.Error(e, log);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // This also catches a failure to begin the transaction, or a version
                        // number missing from Scripts, which shows up as KeyNotFoundException; the
                        // loop then continues with the next version.
                        string log = "Exception at outer most = " + e;
                        Log.Instance.Error(e, log);
                    }
                }
            }

            // This line is reached whenever the loop finishes, including after a logged commit
            // failure; a script failure returns before it.
            Log.Instance.Info("Local database is updated to version " + ExpectedVersion);
        }


        #region Version Scripts
        /// <summary>
        /// There is no UPDATE here because the INSERT stores the first version row. IDENTITY_INSERT
        /// lets that row take Id 1, the Id the later groups update.
        /// </summary>
        private static List<string> Version1Scripts = new List<string>
        {
            @"CREATE TABLE [DatabaseVersion] (
                [Id] int IDENTITY (1,1) NOT NULL
            , [Version] int NOT NULL
            );",
            @"ALTER TABLE [DatabaseVersion] ADD CONSTRAINT [PK_DatabaseVersion] PRIMARY KEY ([Id]);",
            @"SET IDENTITY_INSERT [DatabaseVersion] ON;",
            @"INSERT INTO [DatabaseVersion] ([Id],[Version]) VALUES (
            1,1);",
            @"SET IDENTITY_INSERT [DatabaseVersion] OFF;",
            @"ALTER TABLE [DatabaseVersion] ALTER COLUMN [Id] IDENTITY (2,1);",
            @"CREATE TABLE [Collections] (
                [CollectionId] int IDENTITY (1,1) NOT NULL
            , [CollectionName] nvarchar(128) NOT NULL
            );",
            @"ALTER TABLE [Collections] ADD CONSTRAINT [PK_CollectionNames] PRIMARY KEY ([CollectionId]);",
            @"CREATE TABLE [CollectionBooks] (
                [CollectionBookId] int IDENTITY (1,1) NOT NULL
            , [CollectionId] int NOT NULL
            , [CollectionName] nvarchar(128) NOT NULL
            , [BookId] int NOT NULL
            );",
            @"ALTER TABLE [CollectionBooks] ADD CONSTRAINT [PK_CollectionBooks] PRIMARY KEY ([CollectionBookId]);",
        };

        private static List<string> Version2Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ADD [ChapterCollectionName] nvarchar(250) NULL;",
            @"UPDATE [DatabaseVersion] SET [Version] = 2 WHERE Id = 1;"
        };

        private static List<string> Version3Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ALTER COLUMN [Title] nvarchar(255) NOT NULL;",
            @"UPDATE [DatabaseVersion] SET [Version] = 3 WHERE Id = 1;"
        };

        private static List<string> Version4Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ADD [Publisher] nvarchar(100) DEFAULT NULL;",
            @"UPDATE [DatabaseVersion] SET [Version] = 4 WHERE Id = 1;"
        };

        private static List<string> Version5Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ADD [Category] nvarchar(255) NULL;",
            @"ALTER TABLE [Books] ADD [CollectionSequence] int DEFAULT 0;",
            @"UPDATE [DatabaseVersion] SET [Version] = 5 WHERE Id = 1;"
        };

        private static List<string> Version6Scripts = new List<string>
        {
             @"ALTER TABLE [Books] ADD [SizeInKB] int DEFAULT 0;",
             @"UPDATE [DatabaseVersion] SET [Version] = 6 WHERE Id = 1;"
        };

        private static List<string> Version7Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ADD [Language] nvarchar(100) DEFAULT NULL;",
            @"UPDATE [DatabaseVersion] SET [Version] = 7 WHERE Id = 1;"
        };

        private static List<string> Version8Scripts = new List<string>
        {
            @"ALTER TABLE [Accounts] DROP CONSTRAINT [PK_Accounts];",
            @"ALTER TABLE [Accounts] ALTER COLUMN [MachineGuid] nvarchar(100) NOT NULL;",
            @"ALTER TABLE [Accounts] ADD CONSTRAINT [PK_Accounts] PRIMARY KEY ([MachineGuid]);",
            @"UPDATE [DatabaseVersion] SET [Version] = 8 WHERE Id = 1;"
        };

        private static List<string> Version9Scripts = new List<string>
        {
            @"ALTER TABLE [Books] ADD COLUMN [Samples] nvarchar(100) DEFAULT '';",
            @"UPDATE [DatabaseVersion] SET [Version] = 9 WHERE Id = 1;"
        };
        #endregion


        /// <summary>
        /// Static fields initialize in text order, so the version lists above must stay declared
        /// before this dictionary, or its entries would be null.
        /// </summary>
        private static Dictionary<int, List<string>> Scripts = new Dictionary<int, List<string>>
        {
            {1, Version1Scripts},
            {2, Version2Scripts},
            {3, Version3Scripts},
            {4, Version4Scripts},
            {5, Version5Scripts},
            {6, Version6Scripts},
            {7, Version7Scripts},
            {8, Version8Scripts},
            {9, Version9Scripts}
        };

    }
}
