/*
 * Tests of QRCodeFactory with no database. The NoServer connection fails, so the factory keeps its
 * defaults and the tests set QRStatementEnable and storage themselves. Saved JPEGs are checked by
 * decoding them back to text with ZXing.
 */
using System;
using System.Drawing;
using System.IO;
using WebClub.QRLib;
using Xunit;
using ZXing;

namespace WebClub.QRLib.Tests
{
    public class QRCodeFactoryTests
    {
        // Nothing listens on port 1, so the settings read fails as the code allows.
        private const string NoServer = "Server=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2";

        public static string ReadQR(Stream jpeg)
        {
            using (Bitmap bitmap = new Bitmap(jpeg))
            {
                return new BarcodeReader().Decode(bitmap).Text;
            }
        }

        /// <summary>
        /// A new GUID-named folder on each call keeps tests from seeing each other's files.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SaveQRToFileWritesJpegUnderStatementMonth()
        {
            string folder = NewFolder();
            QRCodeFactory factory = new QRCodeFactory(NoServer, "P01") { QRStatementEnable = "Y", StorageType = "F", QRFolderPath = folder };

            Assert.Equal("", factory.SaveQR("http://localhost/portal?m=1", "M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));

            // Expected path: the folder, the start date as yyyyMM, the property id, then QR_, the
            // property, the member and today's date as ddMMyyyy, ending in .jpg.
            string file = Path.Combine(folder, "202611", "P01", "QR_P01_M001_" + DateTime.Now.ToString("ddMMyyyy") + ".jpg");
            using (FileStream jpeg = File.OpenRead(file))
            {
                Assert.Equal("http://localhost/portal?m=1", ReadQR(jpeg));
            }

            // With a start date not on the first of a month, the test expects a folder for the
            // current month.
            Assert.Equal("", factory.SaveQR("x", "M001", new DateTime(2026, 11, 2), new DateTime(2026, 11, 30)));
            Assert.True(Directory.Exists(Path.Combine(folder, DateTime.Now.ToString("yyyyMM"), "P01")));
        }

        [Fact]
        public void SaveQRWhenNotEnabledWritesNothing()
        {
            string folder = NewFolder();
            // QRStatementEnable is left at its default N, so SaveQR is expected to return a
            // message and create nothing.
            QRCodeFactory factory = new QRCodeFactory(NoServer, "P01") { StorageType = "F", QRFolderPath = folder };

            Assert.Contains("not enable", factory.SaveQR("x", "M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void UnreachableServerLeavesDefaultsAndEmptyFilter()
        {
            QRCodeFactory factory = new QRCodeFactory(NoServer, "P01");
            Assert.Equal("N", factory.QRStatementEnable);
            Assert.Equal(300, factory.Length);
            Assert.Null(factory.GetStmtFilterObj("M001", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)).member_id);
        }

        [Fact]
        public void EncryptThenDecryptGivesTextBack()
        {
            QRCodeFactory factory = new QRCodeFactory(NoServer, "P01");
            string cipher = factory.EncryptString("M001");

            Assert.NotEqual("M001", cipher);
            Assert.Equal("M001", factory.DecryptString(cipher));

            // The same factory gives a different cipher once WEBCLUB_QR_KEY is set, so the key is
            // read at each call; setting it to null afterwards removes it for later tests in the
            // process.
            Environment.SetEnvironmentVariable("WEBCLUB_QR_KEY", "0123456789abcdef0123456789abcdef");
            Assert.NotEqual(cipher, factory.EncryptString("M001"));
            Assert.Equal("M001", factory.DecryptString(factory.EncryptString("M001")));
            Environment.SetEnvironmentVariable("WEBCLUB_QR_KEY", null);
        }
    }
}
