/*
 * Exposes stored-procedure reads, saves and executions over WCF. Each operation builds its own
 * DatabaseProcess from the ECONNET connection string, opens it, makes one library call (or a loop
 * of calls), and closes and disposes it in a finally block. Compressed reads serialize the filled
 * DataSet with its schema to XML, Deflate-compress it and Base64-encode it into a string. Each
 * database operation's catch runs ExWork, which fills per-instance fields that the same catch
 * reads right after to choose between a typed fault carrying a user message and a plain exception.
 * The Trace operations forward to their plain counterparts, and Decompress unpacks a
 * length-prefixed GZip Base64 string.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using System.Data;
using LANROREX.Business; 
 
namespace Service
{
    /// <summary>
    /// PerCall instancing gives each request a fresh instance, so strMessage, UserStr and
    /// ErrNumber, written by ExWork and read in the same catch block, are not shared between
    /// requests. With IncludeExceptionDetailInFaults false, the plain Exception thrown for
    /// unrecognised errors reaches the client as a generic fault without its message text.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall  ,IncludeExceptionDetailInFaults=false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class DZService : LANROREX_Bcc_Service
    {
        /// <summary>
        /// 디비 연결 String   
        /// </summary>
        private string ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ECONNET"].ToString();

        #region 전역변수  
        /// <summary>
        /// 메시지작성 변수
        /// </summary>
        private System.Text.StringBuilder strMessage;
        /// <summary>
        /// 사용자 str
        /// </summary>
        private string UserStr;

        /// <summary>
        /// Set to a SQL error number only in the 2627 case of ExWork; it is reset to 0 at the start
        /// of each ExWork run.
        /// </summary>
        private int ErrNumber;

        /// <summary>
        /// Walks ed's InnerException chain and turns the first recognised SQL Server error number
        /// into a user-facing message in UserStr. The outermost exception is only recorded in
        /// strMessage; classification starts from its first inner exception. For example, a wrapper
        /// whose base exception is a SqlException with Number 2627 sets UserStr and ErrNumber on
        /// the first pass and returns. A bare SqlException with no InnerException hits the else
        /// branch at once and leaves UserStr empty.
        /// </summary>
        private void ExWork(Exception ed)
        {
             // All three fields are reset first, so nothing from an earlier error on this instance
             // carries over.
             strMessage = new StringBuilder("");
             UserStr = string.Empty;
            ErrNumber = 0; 

             strMessage.Append(ed.Message);
             while (true) 
             {
                 if (ed.InnerException != null) 
                 {
                     ed = ed.InnerException;

                     SqlException _sqlEx = null;
                     try 
                     {
                         // GetBaseException returns the innermost exception of the whole chain, so
                         // each pass tests the same base exception. When that is not a
                         // SqlException, the cast throws InvalidCastException, which is caught
                         // below.
                         _sqlEx = (SqlException)ed.GetBaseException();
                         if (_sqlEx.Number == 2627)
                         {
                             UserStr = "중복된 데이터를 입력 할 수 없습니다. 중복된 자료를 확인해 주십시요.";
                             ErrNumber = _sqlEx.Number;                         
                             return;
                         }

                         // These two numbers share the constraint message; unlike 2627, ErrNumber
                         // stays 0.
                         if (_sqlEx.Number == 3725 || _sqlEx.Number == 3726)
                         {
                             UserStr = "제약조건이 있는 데이터 입니다. 참조된 자료를 확인해 주십시요.";
                             return;
                         }

                         // 515 maps to the empty-value message and also leaves ErrNumber at 0.
                         if (_sqlEx.Number == 515)
                         {
                             UserStr = "빈 값을 입력 할 수 없습니다. 입력자료를 확인해 주십시요.";
                             return;
                         }

                         // The number is not one of the recognised ones, so this level's message
                         // is recorded and the loop walks one level deeper.
                         strMessage.Append("\r\n" + ed.Message);
                     }
                     catch (Exception e) 
                     {
                         // Records the cast failure's message, not ed's, and the loop moves on. A
                         // chain whose base is not a SqlException therefore ends with UserStr
                         // still empty.
                         strMessage.Append("\r\n" + e.Message);
                     }                    
                 }
                 else 
                 {
                     // Bottom of the chain reached without a match.
                     return;
                 }
             }
        }
        #endregion

        /// <summary>
        /// 데이터압축 조회
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override string SelectDataCompression(string spName, string parameter)
        {
            // Compressed read: runs spName with parameter into a new DataSet and returns it as
            // Base64 text of Deflate-compressed XML with its schema.
            try
            {
                DataSet dataset = new DataSet();
                Trace.TraceInformation("SelectData Service called!!.");
                GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

                _db.SystemCode = this.ConnectionString;
                // Command timeout for the read operations; the save and execute operations leave
                // it unset.
                _db.DBCommandTimeOut = 10000;

                // Opened outside the inner try, so if opening throws, the finally below does not
                // run and control goes straight to the catch.
                _db.ConnectionOpen();

                try
                {
                    // Passes an empty table name, unlike SelectDataCompressionWithTable, which
                    // forwards the caller's.
                    _db.SelectData(dataset, "", spName, parameter);

                    System.IO.MemoryStream st = new System.IO.MemoryStream();
                    // The third argument (leaveOpen) keeps st open when def is closed.
                    System.IO.Compression.DeflateStream def = new System.IO.Compression.DeflateStream(st, System.IO.Compression.CompressionMode.Compress, true);

                    // 1차 데이터를 xml형태로 저장하여
                    // 메모리 스트림에 저장합니다. (DEFLATE Stream 방식을 이용했습니다.성능이 좋더군요)
                    dataset.WriteXml(def, System.Data.XmlWriteMode.WriteSchema);
                    // Closing def writes out the final compressed block; reading st before this
                    // would give truncated compressed data.
                    def.Close();

                    st.Seek(0, System.IO.SeekOrigin.Begin);

                    // Produces one unbroken Base64 line. To read it back: Base64-decode,
                    // Deflate-decompress, then load the XML, whose embedded schema restores the
                    // table structure.
                    return System.Convert.ToBase64String(st.ToArray(), Base64FormattingOptions.None);
                
                }
                finally
                {
                    // Runs whether the query and compression succeeded or threw, releasing the
                    // connection before the catch below handles any error.
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                // ExWork sets UserStr only when it recognises a SQL error number in ex's
                // inner-exception chain.
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                // No recognised error, so a plain exception wrapping ex is thrown instead of the
                // typed fault.
                if (UserStr == string.Empty)  
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                febs.ErrorMessage = UserStr;
                // Sends UserStr in febs as the fault's detail object.
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// 데이터압축 조회
        /// </summary>
        /// <param name="tableName">실재 테이블 이름입니다.</param>
        [OperationBehavior(TransactionScopeRequired = false)]
        private string SelectDataCompressionWithTable(string tableName, string spName, string parameter)
        {
            // Same pipeline as SelectDataCompression, but it uses the caller's table name and
            // breaks the Base64 into lines. Because it is private, it is reached in this class
            // only through SelectDataCompressionWithTableTrace.
            try
            {
                DataSet dataset = new DataSet();
                Trace.TraceInformation("SelectData Service called!!.");
                GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

                _db.SystemCode = this.ConnectionString;
                _db.DBCommandTimeOut = 10000;

                _db.ConnectionOpen();

                try
                {
                    _db.SelectData(dataset, tableName, spName, parameter);

                    System.IO.MemoryStream st = new System.IO.MemoryStream();
                    System.IO.Compression.DeflateStream def = new System.IO.Compression.DeflateStream(st, System.IO.Compression.CompressionMode.Compress, true);

                    // 1차 데이터를 xml형태로 저장하여
                    // 메모리 스트림에 저장합니다. (DEFLATE Stream 방식을 이용했습니다.성능이 좋더군요)
                    dataset.WriteXml(def, System.Data.XmlWriteMode.WriteSchema);
                    def.Close();

                    st.Seek(0, System.IO.SeekOrigin.Begin);
                    // InsertLineBreaks adds a line break every 76 characters, so this text differs
                    // from SelectDataCompression's even for the same data;
                    // Convert.FromBase64String accepts both forms.
                    return System.Convert.ToBase64String(st.ToArray(), Base64FormattingOptions.InsertLineBreaks);

                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 조회
        /// </summary>
        /// <param name="dataset">적용Dataset</param>
        /// <param name="spName">조회프로시져이름</param>
        /// <param name="parameter">파라미터  @업체코드/^10001</param>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectData(ref DataSet dataset, string tableName, string spName, string parameter)
        {
            // Fills the caller's dataset in place and returns whatever int the library's
            // SelectData returns. Because the parameter is ref, WCF sends the filled DataSet back
            // to the client.
            try
            {
                GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

                _db.SystemCode = this.ConnectionString;
                _db.DBCommandTimeOut = 10000;

                _db.ConnectionOpen();

                try
                {
                    return _db.SelectData(dataset, tableName, spName, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("SelectData 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 저장
        /// </summary>
        /// <param name="insertSP">insert프로시져이름</param>
        /// <param name="deleteSP">delete프로시져이름</param>
        /// <param name="updateSP">update프로시져이름</param>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
        {
            // TransactionScopeRequired makes WCF run this in a transaction scope. A normal return
            // completes it, while the exception thrown from the catch leaves it incomplete, so the
            // database work rolls back.
            try
            {
                GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

                _db.SystemCode = this.ConnectionString;
                // No command timeout is set here, unlike the read operations.
                _db.ConnectionOpen();

                _db.SetParameters += new GARTAREX.Library.SetParametersEventHandler(_db_SetParameters);

                try
                {
                    return _db.SaveData(insertSP, deleteSP, updateSP, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("자료 저장간 오류가 발생했습니다![SaveData]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// Handler for the library's SetParameters event; its body is empty, so it changes no
        /// command.
        /// </summary>
        private void _db_SetParameters(SqlCommand command, GARTAREX.Library.SetParametersEventArgs e)
        {
        }

        /// <summary>
        /// DataSets형 조회
        /// </summary>
        /// <param name="dataset">적용Dataset</param>
        /// <param name="sp">조회프로시져이름(배열)</param>
        /// <param name="parameter">파라미터(배열)  @업체코드/^10001</param>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter)
        {
            try
            {
                GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();
                _db.SystemCode = this.ConnectionString;
                _db.ConnectionOpen();

                try
                {
                    // Runs sp[i] with parameter[i] in order on one connection. parameter needs at
                    // least sp.Length entries; otherwise the index error ends up in the catch
                    // below as a plain exception.
                    for (int i = 0; i <= sp.Length - 1; i++)
                    {
                        _db.SelectData(dataset, tableName, sp[i], parameter[i]);
                    }

                    // Counts every table in dataset after the loop, including any it already held
                    // on entry, not the number of procedures run. An empty sp returns the count
                    // the dataset arrived with.
                    return dataset.Tables.Count;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("SelectDatas 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 저장
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDatas(SaveDataParameterType[] saveDataParameterType)
        {
            // _db is built outside the try, so only failures from ConnectionOpen onward go through
            // ExWork.
            GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();
            _db.SystemCode = this.ConnectionString;

            try
            {
                _db.ConnectionOpen();

                _db.SetParameters += new GARTAREX.Library.SetParametersEventHandler(_db_SetParameters);

                try
                {
                    // Items are saved in array order on one connection inside one transaction
                    // scope, so a failure in any item also rolls back the earlier ones.
                    for (int i = 0; i < saveDataParameterType.Length; i++)
                    {
                        _db.SaveData(saveDataParameterType[i].InsertSP, saveDataParameterType[i].DeleteSP, saveDataParameterType[i].UpdateSP, saveDataParameterType[i].XmlParameter);
                    }

                    // Returns the number of items, not rows affected; an empty array saves nothing
                    // and returns 0. A null array throws at Length, inside the try, and goes to
                    // the catch.
                    return saveDataParameterType.Length;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("자료 저장간 오류가 발생했습니다![SaveDatas]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 저장
        /// </summary>
        /// <param name="ExecuteSP">Execute프로시져이름</param>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int Execute(string ExecuteSP, string parameter)
        {
            GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

            _db.SystemCode = this.ConnectionString;

            try
            {
                _db.ConnectionOpen();

                try
                {
                    // Returns the library's int result unchanged.
                    return _db.Execute(ExecuteSP, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("자료 저장간 오류가 발생했습니다![Execute]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 저장
        /// </summary>
        /// <param name="ExecuteSP">Execute프로시져이름</param>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteOut(string ExecuteSP, ref string parameter)
        {
            GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

            _db.SystemCode = this.ConnectionString;

            try
            {
                _db.ConnectionOpen();
                try
                {
                    // Because parameter is ref, the library can replace the string, and WCF
                    // returns the new value to the client.
                    return _db.ExecuteOut(ExecuteSP, ref parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("자료 저장간 오류가 발생했습니다![ExecuteOut]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// DataSet형 저장
        /// </summary>
        /// <param name="insertSP">insert프로시져이름</param>
        /// <param name="deleteSP">delete프로시져이름</param>
        /// <param name="updateSP">update프로시져이름</param>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
        {
            GARTAREX.Library.DatabaseProcess _db = new GARTAREX.Library.DatabaseProcess();

            _db.SystemCode = this.ConnectionString;

            try
            {
                _db.ConnectionOpen();

                try
                {
                    // As in ExecuteOut, the ref parameter carries whatever the library writes back
                    // to the caller.
                    return _db.SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);

                UnexpectedServiceFault febs = new UnexpectedServiceFault();
                if (UserStr == string.Empty) throw new Exception("자료 저장간 오류가 발생했습니다![SaveDataOut]", ex);
                febs.ErrorMessage = UserStr;
                throw new FaultException<UnexpectedServiceFault>(febs, "An unexpected error occurred inside the DZService.");
            }
        }

        /// <summary>
        /// 데이터압축 조회
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo)
        {
            // Like every Trace operation below, this forwards to the plain operation of the same
            // name with the remaining arguments; traceInfo is not passed on.
            return this.SelectDataCompression(spName, parameter);
        }

        /// <summary>
        /// 데이터압축 조회
        /// </summary>
        public override string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo)
        {
            // The public route to the private SelectDataCompressionWithTable.
            return this.SelectDataCompressionWithTable(tableName, spName, parameter);
        }
    
        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDataTrace(ref DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo)
        {
            return this.SelectData(ref dataset, tableName, spName, parameter);
        }

        /// <summary>
        /// OperationBehavior applies only when WCF dispatches an operation, so this attribute, not
        /// the one on SaveData, is what gives the traced save its transaction scope.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo)
        {
            return this.SaveData(insertSP, deleteSP, updateSP, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDatasTrace(ref DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo)
        {
            return this.SelectDatas(ref dataset, tableName, sp, parameter);
        }

        /// <summary>
        /// As with SaveDataTrace, this attribute supplies the transaction scope; SaveDatas' own
        /// attribute is not applied to a direct call.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo)
        {
            return this.SaveDatas(saveDataParameterType);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo)
        {
            return this.Execute(ExecuteSP, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo)
        {
            return this.ExecuteOut(ExecuteSP, ref parameter);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo)
        {
            return this.SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
        }

        /// <summary>
        /// 압축 해제
        /// </summary>
        public string Decompress(string compressedText)
        {
            // Expects Base64 text whose first 4 bytes hold the uncompressed byte count as an Int32
            // in machine byte order, followed by GZip data. Input under 4 bytes makes
            // BitConverter.ToInt32 throw, and nothing here catches it.
            byte[] gzBuffer = System.Convert.FromBase64String(compressedText);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                // Sized from the header: for example, header bytes 0x05 0x00 0x00 0x00 on a
                // little-endian machine give a 5-byte buffer.
                byte[] buffer = new byte[msgLength];

                ms.Position = 0;
                using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    // Read may return fewer bytes than requested, so the loop keeps reading until
                    // buffer is full or the stream ends. If the stream ends early, the rest of
                    // buffer stays zero and decodes as NUL characters.
                    while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                // Decodes all msgLength bytes as UTF-8, so the header must count bytes, not
                // characters.
                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
