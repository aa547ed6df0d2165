using System.Data;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Common.SistemaRemotoParams
{
    /// <summary>
    /// Configuração dos sistemas remotos das extrações (serviço WCF do servidor).
    /// </summary>
    public class SistemaRemotoParams : ISistemaRemotoParams
    {

        /// <summary>
        /// Mapeamentos, sistemas remotos, parâmetros e tipos de conexão.
        /// </summary>
        public DataSet GetSysParams()
        {
            // One framework connection serves all four reads and is closed in finally, even when a
            // read throws.
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                DataSet parametros = new DataSet("SistemaRemotoParams");
                foreach (string tabela in new[] { "ETL_MAPPING", "ETL_REMOTE_SYSTEM", "ETL_REM_SYS_PARAM", "ETL_TYPE_CONNECTION" })
                {
                    // Select returns null on a database error and sets DataBaseException. The
                    // check must come before Tables.Add, which throws on null.
                    DataTable t = sda.Select(tabela, "SELECT * FROM " + tabela);
                    if (sda.DataBaseException != null)
                        throw sda.DataBaseException;
                    // Each DataTable is named after its source table, so callers look it up by
                    // that name.
                    parametros.Tables.Add(t);
                }
                return parametros;
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// Se o sistema remoto tem parâmetros de extração.
        /// </summary>
        public bool ExisteParaetrizacao(string ersId)
        {
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                // The connection is closed in finally whatever Exists returns or throws.
                return sda.Exists("ETL_REM_SYS_PARAM", new[] { "ERS_ID" }, new object[] { ersId });
            }
            finally
            {
                sda.CloseConnection();
            }
        }
    }
}
