/*
 * Wraps one SqlCommand and its own SqlConnection, which the constructor opens. Parameters are
 * added next, and each Execute method runs the command and then closes the connection.
 */
using System.Data;
using System.Data.SqlClient;

namespace Bazaryab_Server
{
    internal class MySqlCommand
    {
        
        public SqlConnection Connection;

        private SqlCommand sqlcmd;


        /// <summary>
        /// The connection is open once this returns, so an unreachable server throws here; each
        /// instance serves a single execution, since every Execute closes the connection.
        /// </summary>
        public MySqlCommand(string ConectionString, string CommandText, CommandType commandType = CommandType.StoredProcedure)
        {
            Connection = new SqlConnection(ConectionString);
            sqlcmd = new SqlCommand(CommandText, Connection);
            sqlcmd.CommandType = commandType;
            Connection.Open();
        }

        public void ExecuteNonQuery()
        {
            sqlcmd.ExecuteNonQuery();
            Connection.Close();
        }

        public object ExecuteScalar()
        {
            object o = sqlcmd.ExecuteScalar();
            Connection.Close();
            return o;
        }


        /// <summary>
        /// Like the other Execute methods, this closes the connection, and with it the reader.
        /// </summary>
        public DataTable ExecuteReader()
        {
            DataTable dt = new DataTable();
            SqlDataReader rdr = sqlcmd.ExecuteReader();
            // A result with no rows leaves the table without columns, so callers index columns
            // only inside a loop over its rows.
            if (rdr.HasRows)
            {
                dt.Load(rdr);
            }
            Connection.Close();
            return dt;
        }

        public void Parameters(params object[] Param_Name_Value)
        {

            // Arguments alternate name and value: ("Log", x, "LogType", y) adds two parameters,
            // and an odd count fails at i + 1.
            for (int i = Param_Name_Value.GetLowerBound(0); i <= Param_Name_Value.GetUpperBound(0); i += 2)
            {
                sqlcmd.Parameters.Add(Param_Name_Value[i].ToString(), Param_Name_Value[i + 1]);
            }
        }

        public void Parameter(string ParName, object ParValue, ParameterDirection Direction)
        {
            SqlParameter param = new SqlParameter(ParName, ParValue);
            param.Direction = Direction;
            sqlcmd.Parameters.Add(param);
        }
        /// <summary>
        /// Reads a parameter's value back, such as an Output parameter added with Parameter, after
        /// the command has run.
        /// </summary>
        public object Parameter(string ParName)
        {
            return sqlcmd.Parameters[ParName].Value;
        }
    }
    }
