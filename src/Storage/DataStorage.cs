/*
 * Keeps a local SQL Server Compact file, Store.sdf, that records fiscalized orders keyed by order
 * ID, sum and refund flag. The constructor builds one shared connection and then creates or
 * upgrades the database before returning. Each later method opens a short-lived LINQ to SQL
 * context over that connection. One lock object serializes construction, every query, insert and
 * delete, and disposal, so concurrent callers run one at a time.
 */
using System;
using System.Data;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Storage
{
    public sealed class DataStorage : IDisposable
    {
        private readonly IDbConnection connection;

        /// <summary>
        /// The {0} slot receives the full file path. The lock timeout of 300000 ms is five minutes.
        /// </summary>
        private const string ConnectionStringFormat =
            @"Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";
        private const string DatabaseName = "Store";
        private const string DbExtension = ".sdf";
        public string DbFileName => $"{DatabaseName}{DbExtension}";

        public string DatabaseFileFullPath { get; }

        private readonly object gate = new object();

        public DataStorage(string storagePath)
        {
            lock (gate)
            {
                if (storagePath == null)
                {
                    throw new ArgumentNullException(nameof(storagePath));
                }

                if (!Directory.Exists(storagePath))
                {
                    // CreateDirectory also creates missing parent directories, so a first run on a
                    // fresh path succeeds.
                    Directory.CreateDirectory(storagePath);
                }

                DatabaseFileFullPath = Path.Combine(storagePath, DbFileName);
                var connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
                connection = new SqlCeConnection(connectionString);

                // Runs inside the lock before the constructor returns, so later calls find an
                // existing database in the current format.
                CheckDatabase();
            }
        }

        private LocalDataContext GetDataContext()
        {
            // Each call gets a new context over the same connection object, so contexts are only
            // used while the lock is held.
            return new LocalDataContext(connection);
        }

        /// <summary>
        /// Matches the full key of order ID, exact sum and refund flag, so a sale and a refund of
        /// one order are separate rows. Returns null when no row matches.
        /// </summary>
        public FiscalizedOrder? TryGetFiscalizedOrder(Guid orderId, decimal sum, bool isRefund)
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    return context.FiscalizedOrders.FirstOrDefault(o => o.OrderId == orderId && o.Sum == sum && o.IsRefund == isRefund);
                }
            }
        }

        public void Insert(Guid orderId, decimal sum, bool isRefund, string appletVersion, string terminalId, string receiptSeq)
        {
            // The row is built outside the lock, and only the database write is serialized and
            // committed by SubmitChanges.
            var order = new FiscalizedOrder { OrderId = orderId, Sum = sum, IsRefund = isRefund, AppletVersion = appletVersion, TerminalId = terminalId, ReceiptSeq = receiptSeq };

            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    context.FiscalizedOrders.InsertOnSubmit(order);
                    context.SubmitChanges();
                }
            }
        }

        public void Delete(Guid orderId, decimal sum, bool isRefund)
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    // Removes only rows that match all three key values. If nothing matches,
                    // nothing is deleted and no error is raised.
                    var query = from o in context.FiscalizedOrders
                                where o.OrderId == orderId && o.Sum == sum && o.IsRefund == isRefund
                                select o;

                    context.FiscalizedOrders.DeleteAllOnSubmit(query);
                    context.SubmitChanges();
                }
            }
        }

        public void Delete(Guid orderId)
        {
            lock (gate)
            {
                using (var context = GetDataContext())
                {
                    // Removes every row for the order, sale and refund alike, whatever the sum.
                    var query = from o in context.FiscalizedOrders
                                where o.OrderId == orderId
                                select o;

                    context.FiscalizedOrders.DeleteAllOnSubmit(query);
                    context.SubmitChanges();
                }
            }
        }

        private void CheckDatabase()
        {
            using (var context = GetDataContext())
            {
                // When the file exists, opening the connection tests its format. A
                // SqlCeInvalidDatabaseFormatException triggers an in-place upgrade through
                // SqlCeEngine with the same connection string.
                if (context.DatabaseExists())
                {
                    try
                    {
                        connection.Open();
                    }
                    catch (SqlCeInvalidDatabaseFormatException)
                    {
                        using (var engine = new SqlCeEngine())
                        {
                            engine.Upgrade(context.Connection.ConnectionString);
                        }
                    }
                }
                else
                {
                    // A missing file is created with the FiscalizedOrders table mapped by the
                    // context.
                    context.CreateDatabase();
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Taking the lock makes disposal wait for any running query or write to finish.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// A typed LINQ to SQL context that exposes the single FiscalizedOrders table over the
        /// connection it is given.
        /// </summary>
        private sealed class LocalDataContext : DataContext
        {
            public LocalDataContext(IDbConnection dbConnection) : base(dbConnection)
            {
            }

            public Table<FiscalizedOrder> FiscalizedOrders => GetTable<FiscalizedOrder>();
        }
    }
}
