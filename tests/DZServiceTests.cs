/*
 * Exercises the ILANROREX_Bcc_Service contract over a basic HTTP channel against the host at
 * StartTests.Host. The constructor runs "reset_customer", and xUnit builds a new instance for each
 * fact, so every test starts from the same seeded customer rows. Helpers decode compressed replies
 * into DataSets, serialize DataSets into the XML strings the save calls take, and read back one
 * region's rows so a test can check what the server stored after a call.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.Xml.Serialization;
using LANROREX.Business;
using Xunit;

public class DZServiceTests : IDisposable
{
    /// <summary>
    /// The receive limit is raised above the binding's default so large DataSet replies are not
    /// rejected by the client.
    /// </summary>
    readonly ChannelFactory<ILANROREX_Bcc_Service> factory = new ChannelFactory<ILANROREX_Bcc_Service>(
        new BasicHttpBinding { MaxReceivedMessageSize = 10000000 }, StartTests.Host + "DZService1");
    readonly ILANROREX_Bcc_Service service;

    public DZServiceTests()
    {
        service = factory.CreateChannel();
        // Later assertions depend on the seeded data, for example exactly two rows for the first
        // region queried and one for the second.
        service.Execute("reset_customer", "");
    }

    public void Dispose()
    {
        // Closing the factory also closes the channel created from it.
        factory.Close();
    }

    /// <summary>
    /// Base64 is decoded first, then the bytes are read as raw deflate data and the inflated XML is
    /// loaded into a fresh DataSet.
    /// </summary>
    static DataSet Inflate(string compressed)
    {
        var dataset = new DataSet();
        byte[] payload = Convert.FromBase64String(compressed);
        Assert.NotEqual(0, payload[payload.Length - 1]); // no unused buffer bytes after the deflate data
        dataset.ReadXml(new DeflateStream(new MemoryStream(payload), CompressionMode.Decompress));
        return dataset;
    }

    /// <summary>
    /// Serializing a DataSet this way writes its schema and a diffgram, so each row's added,
    /// modified or deleted state travels to the save procedures.
    /// </summary>
    static string Xml(DataSet dataset)
    {
        var writer = new StringWriter();
        new XmlSerializer(typeof(DataSet)).Serialize(writer, dataset);
        return writer.ToString();
    }

    DataTable Select(string region)
    {
        var dataset = new DataSet();
        service.SelectData(ref dataset, "", "sel_customer", "@지역/^" + region);
        return dataset.Tables[0];
    }

    [Fact]
    public void SelectDataCompressionReturnsTheRows()
    {
        DataTable table = Inflate(service.SelectDataCompression("sel_customer", "@지역/^서울")).Tables[0];
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("가나", table.Rows[0]["이름"]);
        Assert.Equal(100.50m, table.Rows[0]["금액"]);
        // A procedure that returns no result set is expected to inflate to a DataSet with no
        // tables at all.
        Assert.Empty(Inflate(service.SelectDataCompression("raise_amount", "@지역/^없음")).Tables);
    }

    [Fact]
    public void SelectDataCompressionWithTableTraceNamesTheTable()
    {
        // The first argument becomes the name of the table in the returned DataSet.
        DataSet dataset = Inflate(service.SelectDataCompressionWithTableTrace("거래처", "sel_customer", "@지역/^부산", new TraceInfo()));
        Assert.Equal("마바", dataset.Tables["거래처"].Rows[0]["이름"]);
        Assert.Empty(Inflate(service.SelectDataCompressionWithTableTrace("거래처", "raise_amount", "@지역/^없음", new TraceInfo())).Tables);
    }

    [Fact]
    public void SelectDataFillsTheFilteredRows()
    {
        var dataset = new DataSet();
        Assert.Equal(2, service.SelectData(ref dataset, "", "sel_customer", "@지역/^서울"));
        Assert.Equal(new[] { "A01", "A02" }, new[] { dataset.Tables[0].Rows[0]["코드"], dataset.Tables[0].Rows[1]["코드"] });
    }

    [Fact]
    public void SelectDatasRunsEachProcedureWithItsParameter()
    {
        var dataset = new DataSet();
        // Procedures and parameter strings pair by index, and both results land in the one table
        // named by the second argument: 2 rows plus 1 row gives 3.
        int tables = service.SelectDatas(ref dataset, "거래처", new[] { "sel_customer", "sel_one" }, new[] { "@지역/^서울", "@코드/^A03" });
        Assert.Equal(dataset.Tables.Count, tables);
        Assert.Equal(3, dataset.Tables["거래처"].Rows.Count);
    }

    [Fact]
    public void SaveDataAppliesAddedModifiedAndDeletedRows()
    {
        DataTable table = Select("서울");
        // Values follow column order: code, name, region, amount.
        table.Rows.Add("A09", "사아", "서울", 9m);
        table.Rows[0]["이름"] = "변경";
        // Delete only marks the row, so it stays in the diffgram and reaches the delete procedure.
        table.Rows[1].Delete();

        // One insert, one update and one delete give 3. Afterwards A01 keeps its code with the new
        // name, A02 is gone and A09 is added, leaving 2 rows.
        Assert.Equal(3, service.SaveDataTrace("ins_customer", "del_customer", "upd_customer", Xml(table.DataSet), new TraceInfo()));
        DataTable after = Select("서울");
        Assert.Equal(new object[] { "A01", "변경", "A09" }, new[] { after.Rows[0]["코드"], after.Rows[0]["이름"], after.Rows[1]["코드"] });
        Assert.Equal(2, after.Rows.Count);
    }

    [Fact]
    public void SaveDatasAppliesEveryEntry()
    {
        // Each table comes from its own DataSet, so each is sent as a separate save entry.
        DataTable first = Select("서울"), second = Select("부산");
        first.Rows.Add("A10", "하나", "서울", 1m);
        second.Rows[0].Delete();
        service.SaveDatas(new[]
        {
            new SaveDataParameterType { InsertSP = "ins_customer", DeleteSP = "del_customer", UpdateSP = "upd_customer", XmlParameter = Xml(first.DataSet) },
            new SaveDataParameterType { InsertSP = "ins_customer", DeleteSP = "del_customer", UpdateSP = "upd_customer", XmlParameter = Xml(second.DataSet) },
        });
        // The first region goes from 2 seeded rows to 3; the second region's single row was
        // deleted.
        Assert.Equal(3, Select("서울").Rows.Count);
        Assert.Equal(0, Select("부산").Rows.Count);
    }

    [Fact]
    public void ExecuteReturnsTheRowsAffected()
    {
        // Both rows of the region are affected; an amount of 100.50 becomes 101.50, a rise of 1.
        Assert.Equal(2, service.Execute("raise_amount", "@지역/^서울"));
        Assert.Equal(101.50m, Select("서울").Rows[0]["금액"]);
    }

    [Fact]
    public void ExecuteOutReturnsTheOutputValue()
    {
        // The output parameter is listed with a placeholder of 0, and the service writes its value
        // back into the same string.
        string parameter = "@지역/^서울/^@건수/^0";
        service.ExecuteOut("count_customer", ref parameter);
        Assert.Equal("@지역/^서울/^@건수/^2", parameter);
    }

    [Fact]
    public void SaveDataOutReturnsTheValuesTheProcedureSet()
    {
        DataTable table = Select("부산");
        table.Rows.Add("A20", "새로", "부산", 5m);
        string parameter = Xml(table.DataSet);
        service.SaveDataOut("ins_customer_out", "del_customer", "upd_customer", ref parameter);

        // Row 1 is the row added above, after the one seeded row; its region is expected to come
        // back changed by the procedure.
        var dataset = (DataSet)new XmlSerializer(typeof(DataSet)).Deserialize(new StringReader(parameter));
        Assert.Equal("등록", dataset.Tables[0].Rows[1]["지역"]);
        Assert.Equal("등록", Select("등록").Rows[0]["지역"]);
    }

    [Fact]
    public void FailuresComeBackAsFaults()
    {
        DataTable table = Select("서울");
        table.Rows.Add("A01", "중복", "서울", 1m);
        // Reusing the seeded code A01 must fail as a typed fault whose detail carries the message.
        var fault = Assert.Throws<FaultException<UnexpectedServiceFault>>(() => service.SaveData("ins_customer", "del_customer", "upd_customer", Xml(table.DataSet)));
        Assert.StartsWith("중복된 데이터를 입력 할 수 없습니다.", fault.Detail.ErrorMessage);

        // Row 2 is the added row; giving it a new code removes the duplicate so the empty name
        // causes the second error.
        table.Rows[2]["코드"] = "A30";
        table.Rows[2]["이름"] = DBNull.Value;
        Assert.StartsWith("빈 값을", Assert.Throws<FaultException<UnexpectedServiceFault>>(() => service.SaveData("ins_customer", "del_customer", "upd_customer", Xml(table.DataSet))).Detail.ErrorMessage);

        // An unknown procedure must still arrive as a fault, but not one carrying ExceptionDetail.
        var error = Assert.ThrowsAny<FaultException>(() => service.Execute("no_such_procedure", ""));
        Assert.IsNotType<FaultException<ExceptionDetail>>(error); // no server stack traces
    }
}
