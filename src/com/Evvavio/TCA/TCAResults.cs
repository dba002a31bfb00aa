/*
 * Buffers result rows, each holding one byte array per column, and keeps a row cursor. NextRow
 * advances the cursor. When the loaded rows run out and MoreResults is true, it has the
 * connection's protocol fetch the next block, which arrives through Add and updates MoreResults.
 */
using System.Collections;

namespace com.Evvavio.TCA
{
	internal class TCAResults
	{
		private int numrows;
		private int thisrow;
		private TCAService svc;
		private int handle;
		private bool moreResults;
		private int nr;

		private ArrayList v = new ArrayList();

		public TCAResults(TCAService svc, int handle, int nr)
		{
			this.svc = svc;
			this.handle = handle;
			this.nr = nr;
			this.moreResults = true;
		}

		public byte[][] this[int index]
		{
			get
			{
				return (byte[][])v[index];
			}
		}

		public void Add(byte[][] row)
		{
			v.Add(row);
			numrows++;
		}

		public int Length
		{
			get
			{
				return v.Count;
			}
		}

		/// <summary>
		/// Looping on NextRow pulls every remaining block from the server. The saved cursor is then
		/// restored, so row-by-row reading resumes where it was.
		/// </summary>
		public byte[][][] ToArray()
		{
			int myThisRow = thisrow;
			do 
			{ 
			} 
			while (NextRow());
			thisrow = myThisRow;
			return (byte[][][])v.ToArray(typeof(byte[][]));
		}

		public bool NextRow()
		{
			if (thisrow >= numrows)
			{	// this block of data is used up
				if (!MoreResults)
					return false;

				svc.Connection.protocol.FetchResults(handle, nr, this);
				return NextRow();
			}
			// After the increment, ThisRow counts the rows read, so the current row sits at index
			// ThisRow-1.
			thisrow++;
			return true;
		}

		public int ThisRow
		{
			get
			{
				return thisrow;
			}
		}

		public bool MoreResults
		{
			get
			{
				return moreResults;
			}
			set
			{
				moreResults = value;
			}
		}
	}
}
