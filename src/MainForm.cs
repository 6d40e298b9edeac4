/*
 * Runs a one-shot inventory of a SQL Server installation and its host machine, then shows the
 * results in a browser and deletes its own executable. Once the form is shown, a fixed sequence
 * runs on the UI thread: test the SQL connection, asking the user for connection data if the
 * stored values fail; run the database queries, WMI lookups, disk, CPU and internet tests; build a
 * URL from the results; open it; start the self-delete. Every collected value sits in a private
 * field that keeps its initial value when its step fails, so BuildFinalUrl always has something to
 * send. Each SQL query opens its own connection from the four credential fields, so those fields
 * must hold working values before CollectAllData runs.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Diagnostics;
using System.Web;
using System.Net;
using System.Threading;

namespace NgDataCollector
{
    public partial class MainForm : Form
    {
        private const string BaseWebAppUrl = "https://mapeamento.example/pages/resultado/resultado.html";
        private Label lblStatus;

        /// <summary>
        /// Collected values, written once by CollectAllData or the helpers it calls and read by
        /// BuildFinalUrl. An initial value such as "N/A" or 0 is what the results page receives
        /// when that step fails.
        /// </summary>
        private string _clienteInfo = "N/A";
        private int _empAtivas = 0;
        private int _empInativas = 0;
        private int _empTotal = 0;
        private int _funcionariosEmpresaMaior = 0;
        private int _funcionariosEmpresaTotal = 0;
        private int _mediaXMLmensal = 0;
        private int _mediaXMLmensalVarejista = 0;
        private double _sqlMaiorBancoBaseMB = 0;
        private string _NomesqlMaiorBancoBaseMB = "N/A";
        private double _sqlTotalBancoBaseMB = 0;
        private string _sqlVersion = "N/A";
        private string _windowsVersion = "N/A";

        private string _processorName = "N/A";
        private int _coreCount = 0;
        private double _totalRamGB = 0;
        private string _sqlRamDisplay = "N/A";
        private string _connectionType = "N/A";

        private double _diskReadSpeedMBps = 0;
        private double _diskWriteSpeedMBps = 0;
        private double _diskTotalGB = 0;
        private string _diskType = "Desconhecido";

        private long _cpuMultiCoreScore = 0;

        private double _internetUploadSpeedMbps = 0;
        private double _internetDownloadSpeedMbps = 0;

        /// <summary>
        /// Connection defaults used by the first connection attempt. StartDataCollectionProcess
        /// replaces them with the dialog values when that attempt fails, and every later query
        /// reads them through BuildConnectionString.
        /// </summary>
        private string _server = "(local)";
        private string _instance = "SQLNG";
        private string _user = "sa";
        private string _password = "<sa-password>";

        public MainForm()
        {
            // Runs first because it creates lblStatus. The settings below override the designer's
            // text and layout.
            InitializeComponent();

            // Configura o Label de status
            lblStatus.Text = string.Empty;
            // With AutoSize off and Dock set to Fill, the label takes the whole client area and
            // long messages wrap inside the window instead of widening the label.
            lblStatus.AutoSize = false;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            lblStatus.Font = new System.Drawing.Font("Consolas", 8.0f);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Posting the work instead of calling it lets Load return, so the form is shown before
            // the long, blocking collection starts on the UI thread.
            this.BeginInvoke(new MethodInvoker(StartDataCollectionProcess));
        }

        private void AppendLog(string message)
        {
            // The helpers can call this from another thread, and the control may only be changed
            // on its own thread, so the call is posted back to the form.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(AppendLog), new object[] { message });
            }
            else
            {
                // Replaces the text rather than adding to it, so the label only ever shows the
                // latest message with its time stamp.
                lblStatus.Text = $"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}";
                // Forces a repaint at once. The UI thread is busy with the collection and would
                // not otherwise paint between steps.
                lblStatus.Refresh();
            }
        }




        private void StartDataCollectionProcess()
        {
            AppendLog("Iniciando processo de coleta de dados...");
            // Handles queued window messages so the first log line is painted before the
            // connection attempt, which can block for up to the 15-second connect timeout.
            Application.DoEvents();

            // On failure the user gets one chance to correct the connection data. A second failure
            // or a cancel closes the form and returns, so no data is collected and the agent is
            // not deleted.
            if (!TryConnectToSql(_server, _instance, _user, _password))
            {
                AppendLog("Conexão padrão falhou. Solicitando dados de conexão...");
                using (var connectionForm = new ConnectionForm(_server, _instance, _user, _password))
                {
                    if (connectionForm.ShowDialog() == DialogResult.OK)
                    {
                        // Stored before the retry because every later query builds its connection
                        // string from these fields.
                        _server = connectionForm.Server;
                        _instance = connectionForm.Instance;
                        _user = connectionForm.User;
                        _password = connectionForm.Password;

                        if (!TryConnectToSql(_server, _instance, _user, _password))
                        {
                            AppendLog("Conexão com dados fornecidos pelo usuário falhou. Encerrando.");
                            MessageBox.Show("Não foi possível conectar ao SQL Server com os dados fornecidos. O aplicativo será fechado.", "Erro de Conexão", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Close();
                            return;
                        }
                    }
                    else
                    {
                        AppendLog("Configuração de conexão cancelada. Encerrando.");
                        MessageBox.Show("Operação cancelada. O aplicativo será fechado.", "Cancelado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                        return;
                    }
                }
            }

            AppendLog("Conexão com SQL Server estabelecida com sucesso.");

            // Runs only after a successful connection test. Each step inside catches its own
            // errors, so one failure does not stop the rest.
            CollectAllData();

            string summaryUrl = BuildFinalUrl();

            AppendLog("Dados coletados. Abrindo navegador com os resultados...");
            // Passing a URL string makes the shell open it with the default browser.
            Process.Start(summaryUrl);

            AppendLog("Processo concluído. Encerrando e auto-excluindo...");
            // Must be the final step because it ends the application.
            SelfDeleteAgent();
        }


        /// <summary>
        /// Opens and closes a throwaway connection only to test the credentials. It returns true on
        /// success and false on any exception, and never throws.
        /// </summary>
        private bool TryConnectToSql(string server, string instance, string user, string password)
        {
            string connectionString = BuildConnectionString(server, instance, user, password);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    conn.Close();
                    return true;
                }
                catch (SqlException sqlEx)
                {
                    string errorMessage;
                    // The first three numbers are treated as the server or instance not being
                    // reached, 18456 as a rejected login. Any other number is shown with its own
                    // message.
                    if (sqlEx.Number == 2 || sqlEx.Number == 53 || sqlEx.Number == 10060)
                    {
                        errorMessage = "Falha de conexão com o banco de dados. Revise os dados do servidor/instância e tente novamente.";
                    }
                    else if (sqlEx.Number == 18456)
                    {
                        errorMessage = "Falha de autenticação no banco de dados. Verifique o usuário e a senha.";
                    }
                    else
                    {
                        errorMessage = $"Erro SQL inesperado ({sqlEx.Number}): {sqlEx.Message}";
                    }

                    AppendLog("Erro de conexão SQL: " + errorMessage);

                    // The message box appears only while the values still equal the defaults. For
                    // user-supplied values the error is only logged, and the caller shows its own
                    // box when that retry fails.
                    if (server == "(local)" && instance == "SQLNG" && user == "sa")
                    {
                        MessageBox.Show(errorMessage, "Erro de Conexão SQL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // Any error other than a SqlException, such as a malformed connection string,
                    // always shows a box, whatever the values.
                    string errorMessage = "Ocorreu um erro inesperado ao tentar conectar: " + ex.Message;
                    AppendLog("Erro geral na conexão: " + errorMessage);
                    MessageBox.Show(errorMessage, "Erro Geral na Conexão", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the string used for both the test connection and every query. Null arguments
        /// become empty strings, and the initial catalog is master, so every query names its
        /// database in full.
        /// </summary>
        private string BuildConnectionString(string server, string instance, string user, string password)
        {
            // An empty instance or MSSQLSERVER targets the default instance by server name alone.
            // For example, ("(local)", "SQLNG") gives "(local)\SQLNG", and ("srv", "MSSQLSERVER")
            // gives "srv".
            string dataSource = string.IsNullOrEmpty(instance) || instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? server
                : $"{server}\\{instance}";
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource ?? string.Empty,
                InitialCatalog = "master",
                UserID = user ?? string.Empty,
                Password = password ?? string.Empty,
                ConnectTimeout = 15
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Runs the SQL queries first, then the local machine checks, and finally the network
        /// tests. Each result goes straight into its field, and failed queries keep the default
        /// passed to GetScalarData.
        /// </summary>
        private void CollectAllData()
        {
            AppendLog("Coletando informações de cliente (NG_SEGURANCA)...");
            _clienteInfo = GetScalarData("SELECT TOP 1 CAST(idcliente AS VARCHAR(10)) + ' - ' + nome FROM NG_SEGURANCA.dbo.seg_cliente", "N/A");

            AppendLog("Coletando empresas ativas (NG.dbo.bpm_pessoa)...");
            // Counts each company once if it has at least one row with indativo = 1 in any of the
            // module tables, since DISTINCT removes the repeats the UNION ALL produces.
            _empAtivas = GetScalarData("\r\n                SELECT COUNT(DISTINCT pessoa.idpessoa) AS EmpAtivas FROM ng.dbo.bpm_pessoa pessoa INNER JOIN ( \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaalmoxarifado WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacompra WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacontabil WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacrm WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafaturamento WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafinanceiro WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafiscal WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafolha WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaintegradorerp WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresapatrimonio WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaponto WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaprodutorrural WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresatelog WHERE indativo = 1 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresatributo WHERE indativo = 1 ) empresaativa ON pessoa.idpessoa = empresaativa.idpessoa", 0);

            AppendLog("Coletando empresas inativas (NG.dbo.bpm_pessoa)...");
            // Same as above with indativo = 0. A company active in one module and inactive in
            // another is counted in both queries.
            _empInativas = GetScalarData("\r\n                SELECT COUNT(DISTINCT pessoa.idpessoa) AS EmpInativas FROM ng.dbo.bpm_pessoa pessoa INNER JOIN ( \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaalmoxarifado WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacompra WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacontabil WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresacrm WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafaturamento WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafinanceiro WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafiscal WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresafolha WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaintegradorerp WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresapatrimonio WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaponto WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresaprodutorrural WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresatelog WHERE indativo = 0 UNION ALL \r\n                SELECT idpessoa FROM ng.dbo.bpm_dadosempresatributo WHERE indativo = 0 ) empresaativa ON pessoa.idpessoa = empresaativa.idpessoa", 0);

            AppendLog("Calculando total de empresas...");
            // Adds the two counts, so a company counted in both adds 2 to this total.
            _empTotal = _empAtivas + _empInativas;

            AppendLog("Coletando funcionários da empresa com mais funcionários...");
            // Counts registrations per company name and returns the largest count. Registrations
            // whose owner has no matching row in bpm_pessoa are grouped under a NULL name and can
            // win.
            _funcionariosEmpresaMaior = GetScalarData("\r\n                WITH TmpFuncionarios AS (\r\n                    SELECT r.idregistro, r.idowner, pf.idpessoa AS idpessoaregistro\r\n                    FROM NG_Folha..flh_registro r\r\n                    LEFT JOIN NG..bpm_dadospessoafisica pf ON r.idpessoaregistro = pf.idpessoa\r\n                )\r\n                , EmpresasComFunc AS (\r\n                    SELECT e.nomepessoa AS Empresa, COUNT(tf.idregistro) AS QuantidadeFuncionarios\r\n                    FROM TmpFuncionarios tf\r\n                    LEFT JOIN NG..bpm_pessoa e ON tf.idowner = e.idpessoa\r\n                    GROUP BY e.nomepessoa\r\n                )\r\n                SELECT TOP 1 QuantidadeFuncionarios FROM EmpresasComFunc ORDER BY QuantidadeFuncionarios DESC;\r\n            ", 0);

            AppendLog("Coletando o total de funcionários da base...");
            // Counts every registration in the payroll table, whatever company it belongs to.
            _funcionariosEmpresaTotal = GetScalarData("\r\n                SELECT COUNT(idregistro) FROM NG_Folha..flh_registro;\r\n            ", 0);

            AppendLog("Coletando a média de XML mensal...");
            // Groups rows with IDORIGEMREGISTRO = 7 by year and month and returns the count of the
            // busiest month, not an average over the months.
            _mediaXMLmensal = GetScalarData("\r\n                WITH ContagemPorMes AS (\r\n                    SELECT FORMAT(datahoralog, 'yyyy-MM') AS MesAno, COUNT(*) AS TotalLancamentos\r\n                    FROM ng_adm..adm_movimento\r\n                    WHERE IDORIGEMREGISTRO = 7\r\n                    GROUP BY FORMAT(datahoralog, 'yyyy-MM')\r\n                )\r\n                SELECT TOP 1 TotalLancamentos FROM ContagemPorMes ORDER BY TotalLancamentos DESC;\r\n            ", 0);

            AppendLog("Coletando a média de XML mensal da empresa varejista...");
            // Limits the rows to owners that have one of the listed CNAE ids and returns the
            // busiest month of any single such company.
            _mediaXMLmensalVarejista = GetScalarData("\r\n                WITH EmpresasCNAEVarejistas AS (\r\n                    -- CNAEs específicos para empresas varejistas/relacionadas (os mesmos que você forneceu antes)\r\n                    SELECT DISTINCT idpessoa\r\n                    FROM ng..bpm_dadospessoajuridicacnae\r\n                    WHERE idcnae IN (1175, 1176, 1177, 1198, 1199, 1200, 1203, 1206, 1207, 1208, 2412, 2413)\r\n                ),\r\n                ContagemLancamentosVarejoPorMes AS (\r\n                    -- Conta os lançamentos por mês e por empresa, filtrando pelas empresas varejistas\r\n                    SELECT\r\n                        adm.IDOWNER AS IdEmpresa,\r\n                        FORMAT(adm.datahoralog, 'yyyy-MM') AS MesAno,\r\n                        COUNT(*) AS TotalLancamentos\r\n                    FROM\r\n                        ng_adm..adm_movimento AS adm\r\n                    INNER JOIN\r\n                        EmpresasCNAEVarejistas AS cnae_emp ON adm.IDOWNER = cnae_emp.idpessoa\r\n                    WHERE\r\n                        adm.IDORIGEMREGISTRO = 7 -- Condição original para tipo de lançamento XML\r\n                    GROUP BY\r\n                        adm.IDOWNER,\r\n                        FORMAT(adm.datahoralog, 'yyyy-MM')\r\n                )\r\n                -- Retorna a maior quantidade de lançamentos de uma ÚNICA empresa varejista\r\n                SELECT TOP 1 TotalLancamentos\r\n                FROM ContagemLancamentosVarejoPorMes\r\n                ORDER BY TotalLancamentos DESC;\r\n            ", 0);

            AppendLog("Calculando o tamanho do maior banco da base (MB)...");
            // mf.size counts 8 KB pages, so size * 8 / 1024 / 1024 gives gigabytes. For example,
            // 131,072 pages give 1.0. The filter on database_id > 4 leaves out the system
            // databases, and the database named upgrade is excluded too.
            _sqlMaiorBancoBaseMB = GetScalarData("\r\n                SELECT TOP 1 MAX(mf.size * 8.0 / 1024.0 / 1024.0) AS LargestDBSizeMB FROM sys.master_files mf INNER JOIN sys.databases d ON d.database_id = mf.database_id WHERE d.database_id > 4 AND d.name <> 'upgrade';\r\n            ", 0.0);

            AppendLog("Coletando o nome do tamanho do maior banco da base (MB)...");
            // Returns the name of the database whose largest file is biggest, using the same
            // filters as the size query above, so the two values describe the same database.
            _NomesqlMaiorBancoBaseMB = GetScalarData("\r\n                SELECT TOP 1 d.name AS DatabaseName FROM sys.master_files mf INNER JOIN sys.databases d ON d.database_id = mf.database_id WHERE d.database_id > 4 AND d.name <> 'upgrade' GROUP BY d.name ORDER BY MAX(mf.size * 8.0 / 1024.0 / 1024.0) DESC;\r\n            ", "N/A");

            AppendLog("Calculando o tamanho total da base...");
            // Adds up the files of every non-system database with the same page conversion. Unlike
            // the two queries above, it does not leave out the upgrade database.
            _sqlTotalBancoBaseMB = GetScalarData("\r\n                SELECT SUM(size * 8.0 / 1024.0 / 1024.0) AS TotalSizeMB FROM sys.master_files WHERE database_id > 4;\r\n            ", 0.0);

            AppendLog("Coletando a versão do SQL Server...");
            // Maps the major version prefix of ProductVersion to a release name and adds the
            // edition. The 10.0 and 10.5 patterns tell 2008 from 2008 R2.
            _sqlVersion = GetScalarData("\r\n                SELECT\r\n                    CASE\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '8.%' THEN 'Microsoft SQL Server 2000'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '9.%' THEN 'Microsoft SQL Server 2005'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '10.0%' THEN 'Microsoft SQL Server 2008'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '10.5%' THEN 'Microsoft SQL Server 2008 R2'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '11.%' THEN 'Microsoft SQL Server 2012'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '12.%' THEN 'Microsoft SQL Server 2014'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '13.%' THEN 'Microsoft SQL Server 2016'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '14.%' THEN 'Microsoft SQL Server 2017'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '15.%' THEN 'Microsoft SQL Server 2019'\r\n                        WHEN CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR) LIKE '16.%' THEN 'Microsoft SQL Server 2022'\r\n                        ELSE 'Microsoft SQL Server (Versão desconhecida)'\r\n                    END\r\n                + ' ' + CAST(SERVERPROPERTY('Edition') AS NVARCHAR) AS version", "N/A");

            AppendLog("Coletando RAM alocada para o SQL Server...");
            // The setting is stored in MB and divided as integers, so 16384 gives "16 GB" and
            // 16000 gives "15 GB". 2147483647 is the unset maximum and is shown as Ilimitado.
            _sqlRamDisplay = GetScalarData("\r\n                SELECT \r\n                    CASE \r\n                        WHEN CONVERT(INT, value_in_use) = 2147483647 THEN 'Ilimitado'\r\n                        ELSE CAST(ROUND(CONVERT(INT, value_in_use) / 1024, 2) AS VARCHAR) + ' GB'\r\n                    END AS MaxMemory\r\n                FROM sys.configurations\r\n                WHERE name = 'max server memory (MB)';", "Falha ao Coletar");

            // Turns on xp_cmdshell to run wmic on the server, drops the header and blank lines of
            // its output, and returns the first trimmed line left. If the login cannot change
            // these options or run the command, the error is logged and "Falha ao Coletar" is
            // kept.
            _windowsVersion = GetScalarData("\r\n                    EXEC sp_configure 'show advanced options', 1\r\n                    RECONFIGURE\r\n\r\n                    EXEC sp_configure 'xp_cmdshell', 1\r\n                    RECONFIGURE\r\n\r\n                    DECLARE @Resultado TABLE (Linha NVARCHAR(255))\r\n\r\n                    INSERT INTO @Resultado\r\n                    EXEC xp_cmdshell 'wmic os get caption, OSArchitecture'\r\n\r\n                    SELECT top 1 LTRIM(RTRIM(Linha)) AS VersaoWindows\r\n                    FROM @Resultado\r\n                    WHERE Linha IS NOT NULL \r\n                      AND Linha NOT LIKE '%Caption%' \r\n                      AND Linha NOT LIKE '' \r\n\r\n                      EXEC sp_configure 'xp_cmdshell', 0\r\n                    RECONFIGURE\r\n                    ;", "Falha ao Coletar");
            // The batch above leaves the advanced options on, and xp_cmdshell too when it stops
            // before its last lines. Both are turned off again on a connection of their own.
            GetScalarData("EXEC sp_configure 'xp_cmdshell', 0 RECONFIGURE EXEC sp_configure 'show advanced options', 0 RECONFIGURE", 0);

            AppendLog("Coletando informações do sistema operacional e hardware...");
            // Reads from the machine running this agent, not from the SQL Server host, unless the
            // two are the same machine.
            GetSystemInfo();

            AppendLog("Coletando informações de velocidade do disco...");
            _diskReadSpeedMBps = ObterVelocidadeLeituraDiscoMBs();
            _diskWriteSpeedMBps = ObterVelocidadeEscritaDiscoMBs();
            // Depends on the write test having run first, because the type is guessed only from
            // the write speed.
            _diskType = GetDiskType(_diskWriteSpeedMBps);

            AppendLog("Coletando tipo de conexão...");
            _connectionType = ObterTipoDeConexao();

            AppendLog("Executando benchmark de CPU multi-core...");
            // Blocks the UI thread until every worker thread finishes.
            _cpuMultiCoreScore = RunMultiCoreCpuBenchmark();

            AppendLog("Coletando velocidade da internet (Upload)...");
            _internetUploadSpeedMbps = TestarUploadInternet();
            AppendLog("Coletando velocidade da internet (Download)...");
            // Each test waits for its transfer to finish, so these two steps can take a long time
            // on a slow link.
            _internetDownloadSpeedMbps = TestarDownloadInternet();

            AppendLog("Coleta de todos os dados concluída.");
        }

        /// <summary>
        /// Opens a new connection per call and returns the first column of the first row, converted
        /// to T. A null or DBNull result, or any error, including a failed conversion, returns
        /// defaultValue. T is inferred from the default, so passing 0 asks for int and 0.0 asks for
        /// double.
        /// </summary>
        private T GetScalarData<T>(string query, T defaultValue)
        {
            string connectionString = BuildConnectionString(_server, _instance, _user, _password);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        object result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                        {
                            // A decimal from the size queries becomes a double here. A value that
                            // cannot be converted to T throws and ends in the catch below.
                            return (T)Convert.ChangeType(result, typeof(T));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the first 100 characters go to the log, so the label stays readable
                    // with the long queries.
                    string shortQuery = query.Length > 100 ? query.Substring(0, 100) + "..." : query;
                    AppendLog("Erro ao executar query '" + shortQuery + "': " + ex.Message);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Uses WMI to fill the processor, RAM and disk fields. One try covers all three lookups,
        /// so an error in any of them resets all four fields, including values already read.
        /// </summary>
        private void GetSystemInfo()
        {
            try
            {
                AppendLog("Coletando informações do processador...");
                var cpuSearcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
                _processorName = "N/A";
                _coreCount = 0;
                int logicalProcessors = 0;
                foreach (ManagementObject obj in cpuSearcher.Get())
                {
                    // On a machine with several processor rows, the name comes from the first row
                    // that has one, while the core counts of all rows are added together.
                    if (string.IsNullOrEmpty(_processorName) || _processorName == "N/A")
                    {
                        _processorName = obj["Name"]?.ToString();
                    }
                    _coreCount += Convert.ToInt32(obj["NumberOfCores"]);
                    logicalProcessors += Convert.ToInt32(obj["NumberOfLogicalProcessors"]);
                }

                AppendLog("Coletando informações da memória RAM...");
                var memSearcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in memSearcher.Get())
                {
                    // Takes only the first row and converts bytes to GiB. For example,
                    // 17,179,869,184 bytes give 16.0.
                    _totalRamGB = Convert.ToDouble(obj["TotalPhysicalMemory"]) / (1024.0 * 1024.0 * 1024.0);
                    break;
                }

                AppendLog("Coletando informações do espaço total em disco...");
                // DriveType 3 selects local fixed disks, so removable, network and optical drives
                // are not counted.
                var diskSearcher = new ManagementObjectSearcher("SELECT Size FROM Win32_LogicalDisk WHERE DriveType = 3");
                long totalBytes = 0;
                foreach (ManagementObject obj in diskSearcher.Get())
                {
                    totalBytes += Convert.ToInt64(obj["Size"]);
                }
                // For example, 500,107,862,016 bytes gives 465.76.
                _diskTotalGB = totalBytes / (1024.0 * 1024 * 1024);
            }
            catch (Exception ex)
            {
                AppendLog("Erro ao coletar informações do sistema (WMI): " + ex.Message);
                _processorName = "Erro na coleta";
                _coreCount = 0;
                _totalRamGB = 0;
                _diskTotalGB = 0;
            }
        }

        /// <summary>
        /// Lists the network adapters with PowerShell and searches the table text. Adapters are
        /// included whatever their status, and Wi-Fi is checked first, so a machine with both kinds
        /// of adapter reports Wi-Fi.
        /// </summary>
        private string ObterTipoDeConexao()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "Get-NetAdapter | Select-Object Name, Status, LinkSpeed, MediaType | Format-Table -AutoSize",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(psi))
                {
                    // Reading all of the output before waiting stops the child process from
                    // blocking on a full output pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (output.Contains("Wi-Fi") || output.Contains("Wireless"))
                        return "Wi-Fi";
                    // "Cabo" matches adapter names shown in Portuguese.
                    if (output.Contains("Ethernet") || output.Contains("Cabo"))
                        return "Cabeada";

                    return "Desconhecido";
                }
            }
            catch (Exception ex)
            {
                AppendLog("Erro ao verificar tipo de conexão: " + ex.Message);
                return "Erro";
            }
        }

        /// <summary>
        /// Static and silent: it does not log, and every error returns 0. GetTempFileName creates
        /// an empty file, and the finally block removes it whether the test succeeds or fails.
        /// </summary>
        public static double ObterVelocidadeLeituraDiscoMBs()
        {
            string tempFile = Path.GetTempFileName();
            int tamanhoArquivoMB = 1024;
            byte[] bufferGrande = new byte[1024 * 1024];

            try
            {
                // Fills the 1024 MB file with random data before the timer starts, so only the
                // read is timed.
                using (var fs = File.OpenWrite(tempFile))
                {
                    var rnd = new Random();
                    for (int i = 0; i < tamanhoArquivoMB; i++)
                    {
                        rnd.NextBytes(bufferGrande);
                        fs.Write(bufferGrande, 0, bufferGrande.Length);
                    }
                }

                Stopwatch sw = Stopwatch.StartNew();

                // 0x20000000 is FILE_FLAG_NO_BUFFERING: the file just written is still in the OS
                // cache, so without it the read would time memory, not the disk.
                using (var fs = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, (FileOptions)0x20000000))
                {
                    byte[] bufferLeitura = new byte[1024 * 1024];
                    // Reads 1 MB chunks until Read returns 0 at the end of the file. The data is
                    // thrown away.
                    while (fs.Read(bufferLeitura, 0, bufferLeitura.Length) > 0) { }
                }

                sw.Stop();

                double tempoSegundos = sw.Elapsed.TotalSeconds;
                // Megabytes per second over the whole file. For example, 1024 MB read in 2.5 s
                // gives 409.6. A zero elapsed time returns 0 instead of dividing by zero.
                double velocidadeMBs = (tempoSegundos > 0) ? Math.Round(tamanhoArquivoMB / tempoSegundos, 2) : 0;
                return velocidadeMBs;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); } catch { }
                }
            }
        }

        /// <summary>
        /// Works like the read test: it does not log, errors return 0, and the temp file is deleted
        /// in finally.
        /// </summary>
        public static double ObterVelocidadeEscritaDiscoMBs()
        {
            string tempFile = Path.GetTempFileName();
            int tamanhoArquivoMB = 1024;
            byte[] bufferGrande = new byte[1024 * 1024];

            try
            {
                var rnd = new Random();
                rnd.NextBytes(bufferGrande);

                // The timing covers opening, writing 1024 buffers of 1 MB and closing the file.
                // The same random buffer is reused for every write. WriteThrough makes each write
                // reach the disk instead of ending in the OS cache.
                Stopwatch sw = Stopwatch.StartNew();

                // OpenOrCreate reuses the empty file that GetTempFileName already created.
                using (var fs = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    for (int i = 0; i < tamanhoArquivoMB; i++)
                    {
                        fs.Write(bufferGrande, 0, bufferGrande.Length);
                    }
                }

                sw.Stop();

                double tempoSegundos = sw.Elapsed.TotalSeconds;
                // For example, 1024 MB written in 8 s gives 128.0, which GetDiskType reports as
                // SSD.
                double velocidadeMBs = (tempoSegundos > 0) ? Math.Round(tamanhoArquivoMB / tempoSegundos, 2) : 0;
                return velocidadeMBs;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); } catch { }
                }
            }
        }

        /// <summary>
        /// Guesses the disk kind from the write speed alone. Above 500 MB/s it is SSD NVMe, from
        /// 100 to 500 inclusive SSD, above 0 a mechanical disk, and 0 (the value a failed test
        /// returns) unknown.
        /// </summary>
        private string GetDiskType(double writeSpeedMBps)
        {
            AppendLog($"Analisando tipo de disco com velocidade de escrita: {writeSpeedMBps:F2} MB/s");

            if (writeSpeedMBps > 500)
                return "SSD NVMe";
            if (writeSpeedMBps >= 100)
                return "SSD";
            if (writeSpeedMBps > 0)
                return "HD Mecânico";
            return "Desconhecido / Erro";
        }

        /// <summary>
        /// Splits a fixed grid of 1000 × 750 Mandelbrot points into row bands, one thread per
        /// logical processor, and times how long it takes to finish them all. The score is the
        /// total number of escape-time iterations per second divided by 1000, so it depends on how
        /// many iterations the points at this location take, not only on the number of points.
        /// </summary>
        private long RunMultiCoreCpuBenchmark()
        {
            AppendLog("Iniciando benchmark de CPU multi-core...");
            Application.DoEvents();

            int numCores = Environment.ProcessorCount;
            Thread[] threads = new Thread[numCores];
            MandelbrotWorker[] workers = new MandelbrotWorker[numCores];

            int virtualWidth = 1000;
            int virtualHeight = 750;
            int maxIterations = 8000;

            // Each grid step is this tiny, so the whole grid covers a very small area around the
            // target point.
            double initialZoom = 3.0e-16;

            double targetOffsetX = -0.74364377708573;
            double targetOffsetY = 0.1318259025;

            // Rounds up so the bands cover every row. With 8 processors each band has 94 rows, and
            // the last one is cut to 658–750 by the Math.Min below. With more processors than
            // rows, the extra bands start past the end and do no work.
            int rowsPerCore = (int)Math.Ceiling((double)virtualHeight / numCores);
            Stopwatch sw = new Stopwatch();

            // The timing includes creating and starting the threads.
            sw.Start();

            for (int i = 0; i < numCores; i++)
            {
                int startRow = i * rowsPerCore;
                int endRow = Math.Min(startRow + rowsPerCore, virtualHeight);
                workers[i] = new MandelbrotWorker
                {
                    StartRow = startRow,
                    EndRow = endRow,
                    VirtualWidth = virtualWidth,

                    MaxIterations = maxIterations,
                    Zoom = initialZoom,
                    OffsetX = targetOffsetX,
                    OffsetY = targetOffsetY
                };

                threads[i] = new Thread(workers[i].Run);
                threads[i].Start();
            }

            foreach (var thread in threads)
            {
                // Join makes sure every worker is done, so reading the totals below needs no
                // locking.
                thread.Join();
            }

            sw.Stop();

            double totalTimeSeconds = sw.Elapsed.TotalSeconds;

            long totalCalculatedIterations = 0;
            foreach (var worker in workers)
            {
                totalCalculatedIterations += worker.WorkerTotalIterations;
            }

            long finalScore = 0;

            if (totalTimeSeconds > 0)
            {
                // For example, 4,000,000,000 iterations in 10 s give 400,000,000 per second and a
                // score of 400,000.
                finalScore = (long)Math.Round((totalCalculatedIterations / totalTimeSeconds) / 1000.0);
            }

            AppendLog($"Benchmark de CPU multi-core concluído em {totalTimeSeconds:F2} segundos. Pontuação: {finalScore}");
            return finalScore;
        }

        /// <summary>
        /// Repeats z = z² + c from z = 0 until |z|² reaches 4 or the limit is hit, and returns the
        /// number of steps taken, from 1 up to maxIterations. For example, c = (2, 0) stops after 1
        /// step, and c = (0, 0) runs to the limit.
        /// </summary>
        private static int CalculateMandelbrot(double cx, double cy, int maxIterations)
        {
            double zx = 0, zy = 0;
            int iteration = 0;
            while (zx * zx + zy * zy < 4 && iteration < maxIterations)
            {
                // The new real part goes into a temporary because the imaginary part must still
                // use the old zx.
                double tempX = zx * zx - zy * zy + cx;
                zy = 2 * zx * zy + cy;
                zx = tempX;
                iteration++;
            }
            return iteration;
        }

        /// <summary>
        /// POSTs 5 MiB of random data and times the whole request, including the server's response.
        /// Any error is logged and returns 0.
        /// </summary>
        private double TestarUploadInternet()
        {

            AppendLog("Iniciando teste de velocidade de upload...");
            Application.DoEvents();

            string uploadUrl = "http://velocidade.valenet.com.br/speedtest/upload.aspx";

            int sizeInBytes = 5 * 1024 * 1024;
            byte[] data = new byte[sizeInBytes];
            new Random().NextBytes(data);

            Stopwatch sw = new Stopwatch();

            try
            {
                using (WebClient client = new WebClient())
                {
                    sw.Start();
                    client.UploadData(uploadUrl, "POST", data);
                    sw.Stop();

                    double totalBits = data.Length * 8;
                    double seconds = sw.Elapsed.TotalSeconds;

                    double speedBps = totalBits / seconds;
                    // Uses binary megabits. For example, 41,943,040 bits in 4 s give 10,485,760
                    // bit/s and 10.0 Mbps.
                    double speedMbps = speedBps / (1024 * 1024);

                    AppendLog($"Teste de upload concluído: {speedMbps:F2} Mbps");
                    return speedMbps;
                }
            }
            catch (WebException webEx)
            {
                string error = $"Erro de rede no upload ({webEx.Status}): {webEx.Message}";
                AppendLog(error);
                return 0;
            }
            catch (Exception ex)
            {
                AppendLog("Erro inesperado no teste de upload: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Downloads a file to a fixed name in the temp folder and times the transfer. The size is
        /// taken from the saved file, and the finally block deletes it even when the download
        /// fails.
        /// </summary>
        private double TestarDownloadInternet()
        {

            AppendLog("Iniciando teste de velocidade de download...");
            Application.DoEvents();

            string downloadUrl = "http://speedtest.tele2.net/100MB.zip";

            string tempFilePath = Path.Combine(Path.GetTempPath(), "temp_download_test.zip");
            Stopwatch sw = new Stopwatch();

            try
            {
                using (WebClient client = new WebClient())
                {
                    sw.Start();
                    client.DownloadFile(downloadUrl, tempFilePath);
                    sw.Stop();

                    long fileSizeBytes = new FileInfo(tempFilePath).Length;

                    double totalBits = fileSizeBytes * 8;
                    double seconds = sw.Elapsed.TotalSeconds;

                    double speedBps = totalBits / seconds;
                    // For example, 104,857,600 bytes in 20 s give 41,943,040 bit/s and 40.0 Mbps.
                    double speedMbps = speedBps / (1024 * 1024);

                    AppendLog($"Teste de download concluído: {speedMbps:F2} Mbps");

                    return speedMbps;
                }
            }
            catch (WebException webEx)
            {
                string error = $"Erro de rede no download ({webEx.Status}): {webEx.Message}";
                AppendLog(error);
                return 0;
            }
            catch (Exception ex)
            {
                AppendLog("Erro inesperado no teste de download: " + ex.Message);
                return 0;
            }
            finally
            {
                if (File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }
            }

        }

        /// <summary>
        /// Puts every collected field into the query string of the results page.
        /// </summary>
        private string BuildFinalUrl()
        {
            var uriBuilder = new UriBuilder(BaseWebAppUrl);

            // An empty parse returns a collection whose ToString URL-encodes each value. Fields
            // already passed through UrlEncode below are therefore encoded twice, while numbers
            // and NomesqlMaiorBancoBaseMB are encoded once.
            var queryParams = HttpUtility.ParseQueryString(string.Empty);

            queryParams["clienteInfo"] = HttpUtility.UrlEncode(_clienteInfo);
            queryParams["empAtivas"] = _empAtivas.ToString();
            queryParams["empInativas"] = _empInativas.ToString();
            queryParams["empTotal"] = _empTotal.ToString();
            queryParams["funcionariosEmpresaMaior"] = _funcionariosEmpresaMaior.ToString();
            queryParams["funcionariosEmpresaTotal"] = _funcionariosEmpresaTotal.ToString();
            queryParams["mediaXMLmensal"] = _mediaXMLmensal.ToString();
            queryParams["mediaXMLmensalVarejista"] = _mediaXMLmensalVarejista.ToString();
            // F2 formatting uses the current culture, so on a machine set to a comma decimal
            // separator, 465.76 is written as 465,76.
            queryParams["sqlMaiorBancoBaseMB"] = _sqlMaiorBancoBaseMB.ToString("F2");
            queryParams["NomesqlMaiorBancoBaseMB"] = _NomesqlMaiorBancoBaseMB;
            queryParams["sqlTotalBancoBaseMB"] = _sqlTotalBancoBaseMB.ToString("F2");
            queryParams["sqlVersion"] = HttpUtility.UrlEncode(_sqlVersion);
            queryParams["sqlRamDisplay"] = HttpUtility.UrlEncode(_sqlRamDisplay);
            queryParams["windowsVersion"] = HttpUtility.UrlEncode(_windowsVersion);

            queryParams["processorName"] = HttpUtility.UrlEncode(_processorName);
            queryParams["coreCount"] = _coreCount.ToString();
            queryParams["totalRamGB"] = _totalRamGB.ToString("F2");
            queryParams["connectionType"] = HttpUtility.UrlEncode(_connectionType);

            queryParams["diskReadSpeedMBps"] = _diskReadSpeedMBps.ToString("F2");
            queryParams["diskWriteSpeedMBps"] = _diskWriteSpeedMBps.ToString("F2");
            queryParams["diskTotalGB"] = _diskTotalGB.ToString("F2");
            queryParams["diskType"] = HttpUtility.UrlEncode(_diskType);

            queryParams["cpuMultiCoreScore"] = _cpuMultiCoreScore.ToString();

            queryParams["internetUploadSpeedMbps"] = _internetUploadSpeedMbps.ToString("F2");
            queryParams["internetDownloadSpeedMbps"] = _internetDownloadSpeedMbps.ToString("F2");

            uriBuilder.Query = queryParams.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Writes a batch file that waits 5 seconds, deletes the executable and then deletes
        /// itself. It starts the batch hidden and exits at once, so the executable is no longer in
        /// use when DEL runs.
        /// </summary>
        private void SelfDeleteAgent()
        {
            string exePath = Application.ExecutablePath;
            string batchPath = Path.Combine(Path.GetTempPath(), "delete_agent.bat");
            // Bare \n line breaks separate the batch commands. The paths are quoted so folders
            // with spaces still work.
            string batchContent = $"@echo off\nTIMEOUT /T 5 /NOBREAK >NUL\nDEL \"{exePath}\"\nDEL \"{batchPath}\"";
            File.WriteAllText(batchPath, batchContent);
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C \"{batchPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };

            Process.Start(startInfo);
            Application.Exit();
        }

        /// <summary>
        /// Holds one band of rows and its own running total. Workers share no state, so their
        /// threads need no locks, and the caller reads each total only after Join.
        /// </summary>
        private class MandelbrotWorker
        {
            public int StartRow { get; set; }
            public int EndRow { get; set; }
            public int VirtualWidth { get; set; }
            public int MaxIterations { get; set; }
            public double Zoom { get; set; }
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
            public long WorkerTotalIterations { get; private set; }

            public void Run()
            {
                // Reset so that running the same worker again does not add to the old total.
                WorkerTotalIterations = 0;
                for (int row = StartRow; row < EndRow; row++)
                {
                    for (int col = 0; col < VirtualWidth; col++)
                    {
                        // VirtualWidth / 2 is integer division, so columns are centred on 500 for
                        // a width of 1000.
                        double cx = (col - VirtualWidth / 2) * Zoom + OffsetX;
                        // 375 is half of the 750-row height the caller uses, so the rows are
                        // centred on OffsetY only for that height.
                        double cy = (row - 375) * Zoom + OffsetY;
                        WorkerTotalIterations += CalculateMandelbrot(cx, cy, MaxIterations);
                    }
                }
            }
        }
    }
}
