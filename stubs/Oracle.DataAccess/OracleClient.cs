// Stand-in for Oracle.DataAccess.Client (ODP.NET): no Oracle client or server can be had in this
// build, so these classes only carry the calls the program makes. Opening a connection, starting a
// transaction, reading or filling throws an OracleException naming this stand-in; nothing here ever
// returns data.
using System;
using System.Data;

namespace Oracle.DataAccess.Client
{
    public class OracleException : Exception
    {
        internal OracleException()
            : base("Oracle client not available: this build uses the Oracle.DataAccess stand-in in stubs/, which cannot connect to an Oracle server.")
        {
        }
    }

    public class OracleConnection : IDisposable
    {
        public OracleConnection(string connectionString)
        {
        }

        public void Open()
        {
            throw new OracleException();
        }

        public OracleTransaction BeginTransaction()
        {
            throw new OracleException();
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class OracleTransaction : IDisposable
    {
        public void Rollback()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Nothing is ever executed, so the parameters are not kept.</summary>
    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
        }
    }

    public class OracleParameterCollection
    {
        public void Add(OracleParameter parameter)
        {
        }

        public void Add(string parameterName, object value)
        {
        }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection)
        {
        }

        /// <summary>In seconds.</summary>
        public int CommandTimeout { get; set; }

        /// <summary>False, the default, binds parameters by position.</summary>
        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleDataReader ExecuteReader()
        {
            throw new OracleException();
        }

        public void Dispose()
        {
        }
    }

    public class OracleDataReader : IDisposable
    {
        public object this[string name]
        {
            get { throw new OracleException(); }
        }

        public bool Read()
        {
            throw new OracleException();
        }

        public void Dispose()
        {
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
        }

        public int Fill(DataTable dataTable)
        {
            throw new OracleException();
        }

        public void Dispose()
        {
        }
    }
}
