/*
 * Loads per-property settings from the parameters table at construction: the statement QR flag,
 * the image size and the member portal URL. SaveQR renders text as a square QR bitmap with ZXing,
 * encodes it as JPEG, and writes it either to a month and property folder tree or through a stored
 * procedure, depending on StorageType. GetStmtFilterObj collects a member's statement data, and
 * the Encrypt and Decrypt methods forward to EncryptionUtility. The constructor fills the shared
 * fields first, and the public setters can override them before SaveQR reads them. SaveQR reports
 * failures as returned text, while the lookups swallow exceptions and keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WebClub.DAL;
using ZXing;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace WebClub.QRLib
{
    public class QRCodeFactory : IDisposable
    {
        private string dbConnection = string.Empty;
        private string property_id = string.Empty;
        /// <summary>
        /// Stays "N" unless an STMTQR row is found, in which case SaveQR refuses to work.
        /// </summary>
        private string QrStatementEnable = "N";
        /// <summary>
        /// Side length in pixels of the generated image; it is capped at 300 when loaded from the
        /// database.
        /// </summary>
        private int length = 300;
        /// <summary>
        /// Any value other than "F", compared case-insensitively, selects database storage.
        /// </summary>
        private string _storageType = "D";
        private string memberPortalUrlbase = string.Empty;
        private double closing_balance = 0;

        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public string QRStatementEnable
        {
            get { return QrStatementEnable; }
            set { QrStatementEnable = value; }
        }

        /// <summary>
        /// Root folder for file storage; it is not read in database mode.
        /// </summary>
        public string QRFolderPath { get; set; }

        /// <summary>
        /// Storage Type: "F" = File, "D" = Database
        /// </summary>
        public string StorageType
        {
            get { return _storageType; }
            set { _storageType = value; }
        }

        /// <summary>
        /// Set only from an MBPLURL row, and empty if none is found.
        /// </summary>
        public string MembPortalUrl
        {
            get { return memberPortalUrlbase; }
        }

        /// <summary>
        /// Queries the database immediately. A failed query is ignored, and the defaults above
        /// remain.
        /// </summary>
        public QRCodeFactory(string _dbConnection, string _property_id)
        {
            dbConnection = _dbConnection;
            property_id = _property_id;

            List<string> control_code = new List<string>();
            control_code.Add("STMTQR");
            control_code.Add("MBPLURL");
            GetAdvanceControlValue(control_code);
        }

        /// <summary>
        /// The class keeps only strings and numbers, so nothing is released here.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private bool GetAdvanceControlValue(List<string> control_codes)
        {
            if (control_codes == null || control_codes.Count == 0)
                return false;

            try
            {
                var paramNames = control_codes.Select((c, i) => $"@control_code{i}").ToList();
                var paramNamesJoined = string.Join(",", paramNames);

                string statement = "select control_code, control_value_char, control_value_int " +
                                   "from memberdb..parameters (nolock) " +
                                   "where property_id = @property_id and control_code in (" + paramNamesJoined + ")";

                var parameters = new List<SqlParameter>();

                for (int i = 0; i < control_codes.Count; i++)
                {
                    parameters.Add(new SqlParameter(paramNames[i], SqlDbType.VarChar, 100) { Value = control_codes[i].Trim() });
                }
                parameters.Add(new SqlParameter("@property_id", SqlDbType.VarChar, 6) { Value = property_id.Trim() });

                DataSet ds = DataHelper.ExecuteDataset(dbConnection, CommandType.Text, statement, parameters.ToArray());

                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow drow in ds.Tables[0].Rows)
                    {
                        // Codes are matched after trimming and upper-casing, and unknown codes are
                        // ignored. If a code appears in several rows, the last row wins.
                        switch (Convert.ToString(drow["control_code"]).Trim().ToUpper())
                        {
                            case "STMTQR":
                                QrStatementEnable = Convert.ToString(drow["control_value_char"]).Trim();
                                // A NULL control_value_int throws here. The catch then returns
                                // false, but the flag from this row is already stored.
                                length = Convert.ToInt32(drow["control_value_int"]);
                                // There is no lower bound, so zero or a negative value passes
                                // through to ZXing.
                                if (length > 300) length = 300;
                                break;
                            case "MBPLURL":
                                memberPortalUrlbase = Convert.ToString(drow["control_value_char"]).Trim();
                                break;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Save QR code - either to file or database based on StorageType
        /// </summary>
        /// <param name="qrCodeText">QR code content (URL)</param>
        /// <param name="member_id">Member ID</param>
        /// <param name="start_date">Statement start date</param>
        /// <param name="end_date">Statement end date</param>
        /// <returns>Success message or error details</returns>
        public string SaveQR(string qrCodeText, string member_id, DateTime start_date, DateTime end_date)
        {
            var file_name = string.Empty;
            var OutputFilePath = QRFolderPath;

            // Only "N" in any case disables generation; an empty value or any other value enables
            // it.
            if (QrStatementEnable.ToUpper() == "N")
            {
                return "QR code for statement is not enable, see advance control";
            }

            Bitmap qrCodeAsBitmap = null;

            try
            {
                // Generate QR code
                BarcodeWriter barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = BarcodeFormat.QR_CODE;
                barcodeWriter.Options.Height = length;
                barcodeWriter.Options.Width = length;
                // Width and height are equal, so the output is a square of length pixels.
                qrCodeAsBitmap = barcodeWriter.Write(qrCodeText);

                // Convert bitmap to byte array
                Bitmap bimage = new Bitmap(qrCodeAsBitmap);
                byte[] qrCodeLob = BitmapToBytes(bimage);
                bimage.Dispose();

                if (StorageType.ToUpper() == "F")
                {
                    // ================== FILE STORAGE ==================
                    try
                    {
                        // The statement counts as a full month only when start is the 1st and end
                        // is the last day of that month, compared including time. A statement for
                        // all of March goes under "<year>03"; anything else goes under the current
                        // year and month.
                        DateTime firstOfTheMonth = new DateTime(start_date.Year, start_date.Month, 1);
                        DateTime lastOfTheMonth = firstOfTheMonth.AddMonths(1).AddDays(-1);

                        if (firstOfTheMonth.Equals(start_date) && lastOfTheMonth.Equals(end_date))
                        {
                            OutputFilePath = Path.Combine(OutputFilePath, lastOfTheMonth.Year.ToString() + lastOfTheMonth.Month.ToString().PadLeft(2, '0'));
                        }
                        else
                        {
                            OutputFilePath = Path.Combine(OutputFilePath, DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0'));
                        }

                        OutputFilePath = Path.Combine(OutputFilePath, property_id);

                        if (!Directory.Exists(OutputFilePath))
                        {
                            Directory.CreateDirectory(OutputFilePath);
                        }

                        // Uses today's date as ddMMyyyy. A second save for the same member on the
                        // same day, in the same folder, overwrites the first file.
                        file_name = "QR_" + property_id + "_" + member_id + "_" +
                                    DateTime.Now.Day.ToString().PadLeft(2, '0') +
                                    DateTime.Now.Month.ToString().PadLeft(2, '0') +
                                    DateTime.Now.Year.ToString() + ".jpg";

                        string qrFilePath = Path.Combine(OutputFilePath, file_name);
                        File.WriteAllBytes(qrFilePath, qrCodeLob);
                    }
                    catch (Exception fileEx)
                    {
                        // Only the message is kept; the outer catch then returns that text to the
                        // caller.
                        throw new Exception("Error while saving QR code to file: " + fileEx.Message);
                    }
                }
                else
                {
                    // ================== DATABASE STORAGE ==================
                    SqlParameter[] sqlParam = new SqlParameter[5];
                    // member_id is passed untrimmed here, unlike in GetStmtFilterObj. The dates
                    // are sent as Date, so any time of day is dropped.
                    sqlParam[0] = new SqlParameter("@property_id", SqlDbType.VarChar, 6);
                    sqlParam[0].Value = property_id;
                    sqlParam[1] = new SqlParameter("@member_id", SqlDbType.VarChar, 12);
                    sqlParam[1].Value = member_id;
                    sqlParam[2] = new SqlParameter("@start_date", SqlDbType.Date);
                    sqlParam[2].Value = start_date;
                    sqlParam[3] = new SqlParameter("@end_date", SqlDbType.Date);
                    sqlParam[3].Value = end_date;
                    sqlParam[4] = new SqlParameter("@qr_code", SqlDbType.VarBinary);
                    sqlParam[4].Value = qrCodeLob;

                    try
                    {
                        // The returned DataSet is not used; only the absence of an exception
                        // matters.
                        using (DataSet ds = DataHelper.ExecuteDataset(dbConnection, CommandType.StoredProcedure, "clb_save_statement_qr_code", sqlParam))
                        {
                            // Success - no result needed for SP
                        }
                    }
                    catch (Exception dbEx)
                    {
                        throw new Exception("Error while saving QR code to database: " + dbEx.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including the wrapped file and database errors, ends up as the
                // returned message.
                return e.Message;
            }
            finally
            {
                if (qrCodeAsBitmap != null)
                {
                    qrCodeAsBitmap.Dispose();
                }
            }

            // An empty string means success; the disabled case and errors return non-empty text.
            return "";
        }

        private byte[] BitmapToBytes(Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The JPEG encoding matches the ".jpg" name used in file storage.
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Pre-fills the request values and an empty sec, then overlays the stored password from
        /// the first result table and the closing balance from the second. In both tables, the last
        /// row's value wins.
        /// </summary>
        public StmtFilter GetStmtFilterObj(string member_id, DateTime start_date, DateTime end_date)
        {
            StmtFilter obj = new StmtFilter();
            obj.property_id = property_id;
            obj.member_id = member_id;
            obj.start_date = start_date;
            obj.end_date = end_date;
            obj.sec = "";

            try
            {
                SqlParameter[] sqlParam = new SqlParameter[4];
                sqlParam[0] = new SqlParameter("@property_id", SqlDbType.VarChar, 6);
                sqlParam[0].Value = property_id;
                sqlParam[1] = new SqlParameter("@member_id", SqlDbType.VarChar, 12);
                // A null member_id throws here, and the catch yields a blank object.
                sqlParam[1].Value = member_id.Trim();
                // Unlike SaveQR, these parameters are DateTime, so the time of day is passed
                // through.
                sqlParam[2] = new SqlParameter("@start_date", SqlDbType.DateTime);
                sqlParam[2].Value = start_date;
                sqlParam[3] = new SqlParameter("@end_date", SqlDbType.DateTime);
                sqlParam[3].Value = end_date;

                DataSet ds = DataHelper.ExecuteDataset(dbConnection, CommandType.StoredProcedure, "clb_fetch_statement_qr_filter", sqlParam);

                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow drow in ds.Tables[0].Rows)
                    {
                        obj.sec = Convert.ToString(drow["member_password"]).Trim();
                    }

                    // A result with only one table throws at this index, which the catch below
                    // turns into a blank object.
                    foreach (DataRow drow in ds.Tables[1].Rows)
                    {
                        obj.closing_balance = Convert.ToDouble(drow["closing_balance"]);
                    }
                }
            }
            catch (Exception)
            {
                // On any failure, the caller gets all defaults, including the property, member and
                // dates that were set above.
                obj = new StmtFilter();
            }

            return obj;
        }

        /// <summary>
        /// Uses the same shared key and IV as EncryptionUtility, so the output decrypts with either
        /// class.
        /// </summary>
        public string EncryptString(string plainText)
        {
            return EncryptionUtility.EncryptString(plainText);
        }

        public string DecryptString(string cipherText)
        {
            return EncryptionUtility.DecryptString(cipherText);
        }
    }
}
