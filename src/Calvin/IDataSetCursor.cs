/*
 * Declares a disposable cursor over a dataset's rows. Callers move through rows with Reset,
 * HasNextRow and NextRow or by setting Row, read and write typed column values, and add rows with
 * AppendRow.
 */
using System;
using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
	/// <summary>
	/// Describes the API for a dataset cursor.
	/// </summary>
    public interface IDataSetCursor : IDisposable
    {
        #region columns

        IList<IColumn> Columns { get; }

        int BufferSize { get; }

        long Row
        {
            get;
            set;
        }

        uint RowCount { get; }

        bool IsOpen { get; }

        bool IsAppendable { get; }

        void Reset();

        bool HasNextRow();

        bool NextRow();

        long AppendRow(bool initialize = true);

        T GetColumnValue<T>(Column<T> column);

        object GetColumnValueObject(IColumn column);

        void SetColumnValue<T>(Column<T> column, T value);

        void Dirty();

        void Commit();

        void Close();

        void ReleasePooledBuffer();

        void Copy(IDataSetCursor cursor);

        /// <summary>
        /// Takes a column offset such as GetColumnOffset returns, so a caller can look the offset
        /// up once and reuse it across many rows.
        /// </summary>
        T GetColumnValue_Fast<T>(Column<T> column, int columnOffset);

        int GetColumnOffset(IColumn column);

        #endregion
    }
}
