/*
 * Orders rows, each an object[] of column values, for an IComparer-based sort. Compare takes one
 * of two paths. When order columns are set, it compares those columns in turn with a direction for
 * each column. Otherwise it compares the key columns, falling back to every column. Cells are
 * compared by CompareObject, and the first nonzero result decides.
 */
using System;
using System.Collections;

namespace StADOSvr.ADO
{
    class RegisterComparer : IComparer  
    {                
        int[]		m_keys;        
		int[]		m_orderCols;
		bool[]		m_ascOrder;
		
		public RegisterComparer(int[] keys, int[] orderCols, bool[] ascOrder)
        {
            m_keys = keys;			
			m_orderCols = orderCols;
			m_ascOrder = ascOrder;
        }

		/// <summary>
		/// IComparable values use CompareTo; other values give 0 when Equals holds and 1 otherwise,
		/// so such a pair never yields a negative result.
		/// </summary>
		private int CompareObject(object x, object y)
		{
			if (x is IComparable)
				return ((IComparable)x).CompareTo(y);
			if (!x.Equals(y))
				return 1;
			return 0;
		}

        private int CompareKeys(object[] reg1, object[] reg2)
        {
			// The all-columns key list is built from the first row's length on the first call and
			// kept for later calls.
			if (m_keys == null) {				
				// No UK or PK defined. All the columns must be used...
				m_keys = new int[reg1.Length];
				for (int k=0;k<reg1.Length;k++) m_keys[k] = k;
			}

			int len = m_keys.Length;
			for (int i=0;i<len;i++) {
				int key = m_keys[i];

				int rc = CompareObject(reg1[key], reg2[key]);
				if (rc != 0)
					return rc;
			}		
            return 0;
        }

		/// <summary>
		/// ascOrder is indexed in step with orderCols, and a descending column negates the result:
		/// with orderCols {2,0} and ascOrder {false,true}, a CompareTo of 1 on column 2 returns -1.
		/// </summary>
		private int CompareOrder(object[] reg1, object[] reg2)
		{
			int cols = m_orderCols.Length;
			for (int i=0;i<cols;i++) {					
				int colNr = m_orderCols[i];
				int rc = CompareObject(reg1[colNr], reg2[colNr]);
				if (rc != 0) {					
					if (m_ascOrder[i])
						return rc;
					return rc*-1;
				}
			}
			return 0;
		}

        public int Compare(object x, object y)
        {
			try {
				object[] reg1 = (object[])x;
				object[] reg2 = (object[])y;			

				if (m_orderCols != null)
					return CompareOrder(reg1, reg2);			
				return CompareKeys(reg1, reg2);			
			} catch (Exception ex) {
				StDB.Trace("Error to compare registers [" + ex.Message + "]");
			}
			return 0;
		}
    }
}
