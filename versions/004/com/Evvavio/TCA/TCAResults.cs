using System;
using System.Collections.Generic;

namespace com.Evvavio.TCA {
    /// <summary>
    /// encapsulates the results from executing a TCAService
    /// </summary>
    class TCAResults {

        private int numrows;
        private int thisrow;
        private TCAService svc;
        private int handle;
        /// <summary>
        /// One entry per row; each row holds one byte array per column.
        /// </summary>
        private List<byte[][]> v = new List<byte[][]>();
        /// <summary>
        /// Starts true; only the setter changes it.
        /// </summary>
        private bool moreResults = true;
        private int nr;
        /// <summary>
        /// This is called by the TCAService to set up everything right after a resultset is returned
        /// </summary>
        /// <param name="svc">the service objecgt</param>
        /// <param name="handle">connection handle (currently unused)</param>
        public TCAResults (TCAService svc, int handle, int nr) {
            this.svc = svc;
            this.handle = handle;
            this.nr = nr;
        }


        /// <summary>
        /// inner indexer on row indexes
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte[][] this[Int32 index] {
            // Throws ArgumentOutOfRangeException outside 0..Length-1.
            get { return v[index]; }
        }

        /// <summary>
        /// add a row of data to the result set
        /// </summary>
        /// <param name="row"></param>
        public void Add (byte[][] row) {
            // Rows keep arrival order; the array reference is stored, so later changes by the
            // caller show through.
            v.Add(row);
            numrows++;
        }

        /// <summary>
        /// returns number of rows in the result set
        /// </summary>
        public int Length {
            // Counts rows in this result set, not result sets.
            get { return v.Count; }
        }
        
        /// <summary>
        /// returns the row number in the resultset from which the current row of Results was created
        /// </summary>
        public int ThisRow {
            get { return thisrow; }
        }

        /// <summary>
        /// returns true if there are more resultsets to come after this one
        /// </summary>
        public bool MoreResults {
            get { return moreResults; }
            set { moreResults = value; }
        }
    }
}
