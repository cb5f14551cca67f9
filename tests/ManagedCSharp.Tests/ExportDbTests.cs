using System;
using System.Data;
using Xunit;

namespace ManagedCSharp.Tests
{
    public class ExportDbTests
    {
        private static DataTable Rows(OilDbHandler db, string transNo)
        {
            return db.GetQueryResultToTable("select * from DmsExport where TransactionId='" + transNo + "'");
        }

        [Fact]
        public void ForwardTransactionCreatesTheTableAndRecordsItsResult()
        {
            OilDbHandler db = new OilDbHandler();
            db.SetConString();
            db.OpenConnection();
            db.RunNonQueryCommand("drop table if exists DmsExport");
            db.CloseConnection();
            string transNo = Guid.NewGuid().ToString("N");

            Assert.Equal(1, Host.Forward(Host.Settings(), transNo, "10001"));

            DataTable table = Rows(db, transNo);
            Assert.Equal(1, db.RowsFound);
            Assert.Equal("OK", table.Rows[0]["ResultStatus"].ToString());
            Assert.Equal("1", table.Rows[0]["Success"].ToString());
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
            Assert.Equal("0", Rows(db, transNo).Rows[0]["Success"].ToString());
            Assert.Equal(1, Host.Forward(file, transNo, "10001"));
            Assert.Equal(0, Host.Forward(file, transNo, "4711"));

            DataTable table = Rows(db, transNo);
            Assert.Equal(1, db.RowsFound);
            Assert.Equal("1", table.Rows[0]["Success"].ToString());
            Assert.Equal("OK", table.Rows[0]["ResultStatus"].ToString());
        }

        [Fact]
        public void ABadQuerySetsTheMessage()
        {
            OilDbHandler db = new OilDbHandler();
            db.SetConString();
            db.GetQueryResultToTable("select * from NoSuchTable");
            Assert.Equal(0, db.RowsFound);
            Assert.Contains("NoSuchTable", db.Message);
        }
    }
}
