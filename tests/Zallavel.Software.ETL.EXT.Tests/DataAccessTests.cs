/*
 * Exercises the framework data access used by the ETL server. It covers SQL built from a
 * ParameterList, inserting a WHERE into existing statements, filtered selects, batch insert and
 * update with their error tables, error reporting through DataBaseException and
 * ETLServerDataAccess, and the different ways to connect. Every test after the first talks to the
 * live framework MySQL database. Rows are created under a random 8-character prefix and deleted by
 * that prefix at the end.
 */
using System;
using System.Data;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    public class DataAccessTests
    {
        /// <summary>
        /// Opens a fresh connection to the framework database on each call, so tests never share a
        /// connection object.
        /// </summary>
        private static ServerDataAccess Framework()
        {
            ServerDataAccess sda = new ServerDataAccess();
            DataUtils.OpenDatabaseConnection(DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection), sda);
            return sda;
        }

        /// <summary>
        /// Inserts one ETL_REMOTE_SYSTEM row per description, with id prefix plus index: prefix
        /// ab12cd34 gives ab12cd340, ab12cd341 and so on. The empty select only supplies the column
        /// layout. An empty error table from BatchInsert means every row was written.
        /// </summary>
        private static string Sistemas(ServerDataAccess sda, string prefixo, params string[] descricoes)
        {
            DataTable t = sda.Select("ETL_REMOTE_SYSTEM", "SELECT * FROM ETL_REMOTE_SYSTEM WHERE 1=0");
            for (int i = 0; i < descricoes.Length; i++)
                t.Rows.Add(prefixo + i, descricoes[i]);
            Assert.Equal(0, sda.BatchInsert(t).Rows.Count);
            return prefixo;
        }

        [Fact]
        public void CondicaoComConectoresParentesesInNullELike()
        {
            ParameterList p = new ParameterList();
            // Bracket entries carry no column. The Condition on each entry is the connector
            // written after it, so the Or on INT_ID joins it to ETM_ID, and the And on the closing
            // bracket joins the group to SCD_ID.
            p.AddParameter(null, Operator.OpenBrackets, null, Condition.None);
            p.AddParameter("MP.INT_ID", Operator.Equal, "a", Condition.Or);
            p.AddParameter("MP.ETM_ID", Operator.In, new[] { "b", "c" }, Condition.None);
            p.AddParameter(null, Operator.CloseBrackets, null, Condition.And);
            p.AddParameter("SCD_ID", Operator.Equal, DBNull.Value, Condition.And);
            p.AddParameter("NOME", Operator.Like, "x%", Condition.Or);
            // An array expands to one parameter per element, and DBNull becomes IS NULL with no
            // parameter. Numbering continues across entries, so the LIKE gets @p3. The final Or
            // has nothing after it and is not written.
            Assert.Equal("( MP.INT_ID = @p0 OR MP.ETM_ID IN (@p1, @p2) ) AND SCD_ID IS NULL AND NOME LIKE @p3",
                DataUtils.ParametersListToSQL(DatabaseType.MySql, p, false));

            string sql = "SELECT COUNT(*) FROM T GROUP BY A ORDER BY A;";
            // The condition goes in before GROUP BY, and the trailing semicolon is dropped.
            DataUtils.AddWhereClause(ref sql, "A = @p0");
            Assert.Equal("SELECT COUNT(*) FROM T WHERE A = @p0 GROUP BY A ORDER BY A", sql);
            sql = "SELECT * FROM T WHERE A = 1 OR B = 2 ORDER BY A";
            // When a WHERE already exists, both conditions are wrapped in parentheses and joined
            // with AND, so the existing OR cannot absorb the new filter.
            DataUtils.AddWhereClause(ref sql, "C = @p0");
            Assert.Equal("SELECT * FROM T WHERE (A = 1 OR B = 2) AND (C = @p0) ORDER BY A", sql);
        }

        [Fact]
        public void SelectFiltradaComNomeEChave()
        {
            ServerDataAccess sda = Framework();
            string id = Sistemas(sda, Guid.NewGuid().ToString("N").Substring(0, 8), "Alfa", "Beta", "Gama");
            ParameterList p = new ParameterList();
            p.AddParameter(null, Operator.OpenBrackets, null, Condition.None);
            p.AddParameter("ERS_DESC", Operator.Equal, "Alfa", Condition.Or);
            p.AddParameter("ERS_DESC", Operator.Like, "G%", Condition.None);
            p.AddParameter(null, Operator.CloseBrackets, null, Condition.And);
            // The prefix filter keeps rows left by other runs out of the result.
            p.AddParameter("ERS_ID", Operator.Like, id + "%");
            DataTable t = sda.Select("SISTEMAS", "SELECT * FROM ETL_REMOTE_SYSTEM ORDER BY ERS_DESC", p);
            Assert.Equal("SISTEMAS", t.TableName);
            // Select names the table after its first argument and fills the primary key from the
            // database.
            Assert.Equal("ERS_ID", t.PrimaryKey[0].ColumnName);
            // Beta matches neither branch of the bracketed OR, so only Alfa and Gama remain,
            // ordered by ERS_DESC.
            Assert.Equal(new object[] { "Alfa", "Gama" }, new[] { t.Rows[0]["ERS_DESC"], t.Rows[1]["ERS_DESC"] });
            sda.Execute("DELETE FROM ETL_REMOTE_SYSTEM WHERE ERS_ID LIKE '" + id + "%'");
            sda.CloseConnection();
        }

        [Fact]
        public void BatchInsertEBatchUpdateGravamSemCommit()
        {
            ServerDataAccess sda = Framework();
            string id = Sistemas(sda, Guid.NewGuid().ToString("N").Substring(0, 8), "Um", "Dois");
            sda.CloseConnection();
            ParameterList p = new ParameterList();
            p.AddParameter("ERS_ID", Operator.Equal, id + "1");
            DataTable t = sda.Select("ETL_REMOTE_SYSTEM", "SELECT * FROM ETL_REMOTE_SYSTEM", p);
            // The filter picks prefix+1, which was inserted as "Dois", and its text is then
            // changed.
            t.Rows[0]["ERS_DESC"] = "Dois alterado";
            Assert.Equal(0, sda.BatchUpdate(t).Rows.Count);

            DataTable repetida = t.Clone();
            repetida.Rows.Add(id + "0", "Repetido");
            repetida.Rows.Add(id + "9", "Novo");
            // prefix+0 already exists, so its row comes back in the error table with the
            // database's Duplicate message, while prefix+9 is written.
            DataTable erros = sda.BatchInsert(repetida);
            Assert.Equal(1, erros.Rows.Count);
            Assert.Contains("Duplicate", (string)erros.Rows[0]["Message"]);
            // o que já foi gravado não é gravado de novo: só a linha repetida continua pendente
            Assert.Equal(1, sda.BatchUpdate(repetida).Rows.Count);
            repetida.Rows.Add(id + "8", "Outro");
            // This update writes the new prefix+8 row; the still-duplicate row stays the only
            // error, and the repeated call gives the same single error.
            Assert.Equal(1, sda.BatchUpdate(repetida).Rows.Count);
            Assert.Equal(1, sda.BatchUpdate(repetida).Rows.Count);

            sda.CloseConnection();
            // A separate connection reads the changed text. The count of 4 is prefix+0, +1, +9 and
            // +8.
            Assert.Equal("Dois alterado", Framework().ExecuteScalar("SELECT ERS_DESC FROM ETL_REMOTE_SYSTEM", p));
            Assert.Equal(4L, Convert.ToInt64(sda.ExecuteScalar("SELECT COUNT(*) FROM ETL_REMOTE_SYSTEM WHERE ERS_ID LIKE '" + id + "%'")));
            sda.Execute("DELETE FROM ETL_REMOTE_SYSTEM WHERE ERS_ID LIKE '" + id + "%'");
        }

        [Fact]
        public void ErroDeSQLFicaEmDataBaseExceptionEOAdaptadorLanca()
        {
            ServerDataAccess sda = Framework();
            // Select signals failure by returning a null table and keeping the error in
            // DataBaseException, and Execute returns -1. The next successful call clears
            // DataBaseException.
            Assert.Null(sda.Select("X", "SELECT * FROM TABELA_QUE_NAO_EXISTE"));
            Assert.NotNull(sda.DataBaseException);
            Assert.Equal(-1, sda.Execute("DELETE TABELA_QUE_NAO_EXISTE"));
            Assert.NotNull(sda.Select("X", "SELECT 1"));
            Assert.Null(sda.DataBaseException);

            // ETLServerDataAccess wraps the same object but throws instead, with the table name in
            // the message.
            ETLServerDataAccess etl = new ETLServerDataAccess(sda, "T1");
            var ex = Assert.Throws<Exception>(() => etl.Select("X", "SELECT * FROM TABELA_QUE_NAO_EXISTE"));
            Assert.Contains("TABELA_QUE_NAO_EXISTE", ex.Message);
            Assert.Throws<Exception>(() => etl.GetTableStructure("TABELA_QUE_NAO_EXISTE"));
        }

        [Fact]
        public void ConexaoPorArquivoPorTipoENovaConexao()
        {
            ETLServerDataAccess porArquivo = new ETLServerDataAccess(new ServerDataAccess(), "T1");
            // Connects by configuration file name; the database type and the parameter prefix come
            // from that configuration.
            porArquivo.ConnectToDatabase("ZALLAVEL.xml");
            Assert.True(porArquivo.Connected);
            Assert.Equal(ETLDatabaseType.MySql, porArquivo.DatabaseType);
            Assert.Equal("@", porArquivo.GetDatabaseParamChar());

            // CreateNewDataAccess opens a second connection by configuration name and leaves the
            // first one connected.
            IETLServerDataAccess nova = porArquivo.CreateNewDataAccess("zallavel");
            Assert.True(porArquivo.Connected);
            Assert.NotSame(porArquivo.Connection, nova.Connection);
            // GetTableStructure returns the table's columns with no rows, named after the table.
            DataTable estrutura = nova.GetTableStructure("ETL_MAPPING");
            Assert.Equal("ETL_MAPPING", estrutura.TableName);
            Assert.Equal(0, estrutura.Rows.Count);
            Assert.True(estrutura.Columns.Contains("ETM_XML"));

            ETLServerDataAccess porTipo = new ETLServerDataAccess(new ServerDataAccess(), "T1");
            porTipo.ConnectToDatabase(ETLDatabaseType.MySql, DataUtils.GetConnectionString(DataUtils.LoadDatabaseConfiguration("zallavel")));
            Assert.Equal(1L, Convert.ToInt64(porTipo.ExecuteScalar("SELECT 1")));

            // An unknown configuration name throws, with the name in the message.
            var ex = Assert.Throws<Exception>(() => new ETLServerDataAccess(new ServerDataAccess(), "T1").ConnectToDatabase("nao_existe"));
            Assert.Contains("nao_existe", ex.Message);
        }
    }
}
