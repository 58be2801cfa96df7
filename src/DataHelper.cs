/*
 * Runs one command on a new SQL Server connection and returns each result set it produces as a
 * table of a new DataSet, disposing the connection, command and adapter before returning.
 */
using System.Data;
using System.Data.SqlClient;

namespace WebClub.DAL
{
    public class DataHelper
    {
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(commandText, connection))
            {
                command.CommandType = commandType;
                if (commandParameters != null)
                {
                    command.Parameters.AddRange(commandParameters);
                }

                DataSet ds = new DataSet();
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    // Fill opens the closed connection itself and closes it again afterwards.
                    adapter.Fill(ds);
                }
                return ds;
            }
        }
    }
}
