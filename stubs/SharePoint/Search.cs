// Stand-in for SharePoint's search (not the real product): the index holds every document of the
// site's libraries, with the columns Path (absolute URL) and Write (ISO 8601, UTC).
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchQueryAndSiteSettingsServiceProxy
    {
        public Microsoft.SharePoint.Administration.SPServiceApplicationProxyCollection ApplicationProxies { get; } = new Microsoft.SharePoint.Administration.SPServiceApplicationProxyCollection();
    }

    public class SearchServiceApplicationProxy
    {
        /// <summary>No FAST search here.</summary>
        public object FASTAdminProxy { get { return null; } }
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint;

    [Flags]
    public enum ResultType { None = 0, RelevantResults = 1, SpecialTermResults = 2, HighConfidenceResults = 4, DefinitionResults = 8 }

    public enum SearchProvider { Default, SharepointSearch, FASTSearch }

    public class KeywordQuery : IDisposable
    {
        /// <summary>
        /// The proxy is ignored.
        /// </summary>
        public KeywordQuery(SearchServiceApplicationProxy proxy) { }

        public string QueryText { get; set; }
        public bool TrimDuplicates { get; set; }
        public int RowLimit { get; set; } = 50;
        public int StartRow { get; set; }
        public ResultType ResultTypes { get; set; }
        public SearchProvider ResultsProvider { get; set; }

        /// <summary>
        /// QueryText, TrimDuplicates and ResultTypes are ignored: every document of the libraries
        /// is listed, paged only by StartRow and RowLimit, where SharePoint would run the query.
        /// </summary>
        public ResultTableCollection Execute()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Path", typeof(string));
            // Write is a string here, whereas SharePoint search returns it as a DateTime.
            table.Columns.Add("Write", typeof(string));
            var files = Farm.Libraries().SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories)).OrderBy(f => f, StringComparer.Ordinal).ToList();
            foreach (string f in files.Skip(StartRow).Take(RowLimit))
                table.Rows.Add(Farm.UrlOf(Farm.ServerRelativeUrlOf(f)).AbsoluteUri, File.GetLastWriteTimeUtc(f).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            return new ResultTableCollection(new ResultTable(table, files.Count));
        }

        public void Dispose() { }
    }

    public class ResultTableCollection
    {
        private readonly ResultTable relevant;

        internal ResultTableCollection(ResultTable relevant) { this.relevant = relevant; }

        public ResultTable this[ResultType requestedType] { get { return requestedType == ResultType.RelevantResults ? relevant : null; } }
    }

    /// <summary>A page of results, read as a data reader.</summary>
    public class ResultTable : DbDataReader
    {
        private readonly DataTableReader reader;

        internal ResultTable(DataTable table, int totalRows)
        {
            reader = table.CreateDataReader();
            TotalRows = totalRows;
        }

        public int TotalRows { get; private set; }
        /// <summary>
        /// Duplicates are never trimmed here, so this always equals TotalRows.
        /// </summary>
        public int TotalRowsIncludingDuplicates { get { return TotalRows; } }

        public override int Depth { get { return reader.Depth; } }
        public override int FieldCount { get { return reader.FieldCount; } }
        public override bool HasRows { get { return reader.HasRows; } }
        public override bool IsClosed { get { return reader.IsClosed; } }
        public override int RecordsAffected { get { return reader.RecordsAffected; } }
        public override object this[int ordinal] { get { return reader[ordinal]; } }
        public override object this[string name] { get { return reader[name]; } }
        public override bool GetBoolean(int ordinal) { return reader.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return reader.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return reader.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return reader.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return reader.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return reader.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return reader.GetEnumerator(); }
        public override Type GetFieldType(int ordinal) { return reader.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return reader.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return reader.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return reader.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return reader.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return reader.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return reader.GetName(ordinal); }
        public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
        public override DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
        public override string GetString(int ordinal) { return reader.GetString(ordinal); }
        public override object GetValue(int ordinal) { return reader.GetValue(ordinal); }
        public override int GetValues(object[] values) { return reader.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }
        public override bool NextResult() { return reader.NextResult(); }
        public override bool Read() { return reader.Read(); }
    }
}
