/*
 * Tests of the DmsExport table that ForwardTransaction writes through OilDbHandler. A missing
 * table is created, and each transaction keeps a single row. A later success replaces a failure,
 * but a later failure leaves a success in place.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace ManagedCSharp.Tests
{
    public class ExportDbTests
    {
        private static DataRow[] Rows(OilDbHandler db, string transNo)
        {
            // Loads the whole table and keeps this transaction's rows in memory, so rows left by
            // other tests do not count.
            return db.GetQueryResultToTable("select * from DmsExport").Rows.Cast<DataRow>().Where(r => r["TransactionId"].ToString() == transNo).ToArray();
        }

        [Fact]
        public void ForwardTransactionCreatesTheTableAndRecordsItsResult()
        {
            OilDbHandler db = new OilDbHandler();
            db.SetConString();
            db.OpenConnection();
            // With the table dropped first, the forward below must create it; the final count of 1
            // then shows it holds only this row.
            db.RunNonQueryCommand("drop table if exists DmsExport");
            db.CloseConnection();
            string transNo = Guid.NewGuid().ToString("N");

            Assert.Equal(1, Host.Forward(Host.Settings(), transNo, "10001"));

            DataRow[] rows = Rows(db, transNo);
            // RowsFound counts the unfiltered query, so it is 1 only because the table was
            // recreated above.
            Assert.Equal(1, db.RowsFound);
            Assert.Equal("OK", rows.Single()["ResultStatus"].ToString());
            Assert.Equal("1", rows.Single()["Success"].ToString());
            db.OpenConnection();
            Assert.Equal("1", db.GetValueFromReader("select count(*) from DmsExport"));
        }

        [Fact]
        public void ASuccessReplacesAFailureAndIsNotOverwritten()
        {
            string file = Host.Settings("OCPmail_Activated", "0");
            string transNo = Guid.NewGuid().ToString("N");
            OilDbHandler db = new OilDbHandler();
            db.SetConString();

            Assert.Equal(0, Host.Forward(file, transNo, "4711"));
            DataRow failed = Rows(db, transNo).Single();
            Assert.Equal("0", failed["Success"].ToString());
            Assert.Contains("Could not find service_order_id for WO [WB4711]", failed["ResultMessage"].ToString());
            // The success must update the failed row rather than add one, and the failure that
            // follows must leave that success in place.
            Assert.Equal(1, Host.Forward(file, transNo, "10001"));
            Assert.Equal(0, Host.Forward(file, transNo, "4711"));

            DataRow row = Rows(db, transNo).Single();
            Assert.Equal("1", row["Success"].ToString());
            Assert.Equal("OK", row["ResultStatus"].ToString());
        }

        [Fact]
        public void ABadQuerySetsTheMessage()
        {
            OilDbHandler db = new OilDbHandler();
            db.SetConString();
            // The bad query is expected not to throw: RowsFound becomes 0 and Message keeps the
            // database error, which names the table.
            db.GetQueryResultToTable("select * from NoSuchTable");
            Assert.Equal(0, db.RowsFound);
            Assert.Contains("NoSuchTable", db.Message);
        }
    }
}
