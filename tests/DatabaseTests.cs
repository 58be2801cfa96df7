using System;
using System.Data;
using System.IO;
using System.Linq;
using Stubs;
using WebClub.QRLib;
using Xunit;

namespace WebClub.QRLib.Tests
{
    public class DatabaseTests : IDisposable
    {
        private readonly SqlServerStandIn server;
        private readonly string connection;

        public DatabaseTests()
        {
            string dataFile = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "memberdb.xml"), dataFile, true);
            // Port 0 lets the system pick a free port, which is read back through Port for the
            // connection string.
            server = new SqlServerStandIn(dataFile, 0);
            connection = "Server=127.0.0.1," + server.Port + ";User ID=sa;Password=x";
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void SettingsComeFromThePropertysRows()
        {
            QRCodeFactory factory = new QRCodeFactory(connection, "P01");
            Assert.Equal("Y", factory.QRStatementEnable);
            Assert.Equal(250, factory.Length);
            Assert.Equal("http://localhost:8080/statement", factory.MembPortalUrl);

            server.Data.Tables["parameters"].Rows[0]["control_value_int"] = "500";
            Assert.Equal(300, new QRCodeFactory(connection, "P01").Length);
        }

        [Fact]
        public void StmtFilterHoldsPasswordAndClosingBalance()
        {
            QRCodeFactory factory = new QRCodeFactory(connection, "P01");
            StmtFilter filter = factory.GetStmtFilterObj("M002", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));
            Assert.Equal("tulip7", filter.sec);
            Assert.Equal(-80.5, filter.closing_balance);

            // An unknown member is expected to come back with its id, an empty password and a zero
            // balance.
            filter = factory.GetStmtFilterObj("M999", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));
            Assert.Equal("M999", filter.member_id);
            Assert.Equal("", filter.sec);
            Assert.Equal(0, filter.closing_balance);
        }

        [Fact]
        public void SaveQRToDatabaseStoresJpeg()
        {
            QRCodeFactory factory = new QRCodeFactory(connection, "P01");
            Assert.Equal("", factory.SaveQR("http://localhost:8080/statement?m=1", "M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));
            Assert.Equal("", factory.SaveQR("http://localhost:8080/statement?m=2", "M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));

            DataRow row = server.Data.Tables["statement_qr"].Rows.Cast<DataRow>().Single();
            Assert.Equal("M001", row["member_id"]);
            Assert.Equal("2026-11-01", row["start_date"]);
            using (MemoryStream jpeg = new MemoryStream(Convert.FromBase64String((string)row["qr_code"])))
            {
                Assert.Equal("http://localhost:8080/statement?m=2", QRCodeFactoryTests.ReadQR(jpeg));
            }

            new QRCodeFactory(connection, "CLUB01") { QRStatementEnable = "Y" }.SaveQR("x", "M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));
            Assert.Equal("CLUB01", server.Data.Tables["statement_qr"].Rows[1]["property_id"]);
        }
    }
}
