/*
 * Command-line demo: it builds a QRCodeFactory from a connection string and property id, prints
 * its settings, and sets where QR codes are stored. It then prints one member's statement filter
 * and a cipher round trip, and saves a QR code that links to the portal with that cipher.
 */
using System;
using WebClub.QRLib;

namespace WebClub.QRLib.Example
{
    public class Program
    {
        // Program connection property_id member_id start_date end_date (F folder | D)
        public static void Main(string[] args)
        {
            DateTime start_date = DateTime.Parse(args[3]);
            DateTime end_date = DateTime.Parse(args[4]);

            using (QRCodeFactory factory = new QRCodeFactory(args[0], args[1]))
            {
                Console.WriteLine("QRStatementEnable: " + factory.QRStatementEnable + ", Length: " + factory.Length + ", MembPortalUrl: " + factory.MembPortalUrl);

                factory.StorageType = args[5];
                if (args.Length > 6)
                {
                    factory.QRFolderPath = args[6];
                }

                StmtFilter filter = factory.GetStmtFilterObj(args[2], start_date, end_date);
                Console.WriteLine("sec: " + filter.sec + ", closing_balance: " + filter.closing_balance);

                string cipher = factory.EncryptString(args[2]);
                Console.WriteLine("cipher: " + cipher + ", decrypted: " + factory.DecryptString(cipher));

                // Escaping keeps any URL-reserved character of the cipher intact as the value of
                // the m query parameter.
                string result = factory.SaveQR(factory.MembPortalUrl + "?m=" + Uri.EscapeDataString(cipher), args[2], start_date, end_date);
                Console.WriteLine("SaveQR: \"" + result + "\"");
            }
        }
    }
}
