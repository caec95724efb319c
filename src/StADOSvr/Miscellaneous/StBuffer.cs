/*
 * Encodes and decodes values in a growable byte array for the server's messages. Writing appends
 * at m_nUsedSize and grows the array as needed, while reading uses m_nPos, a separate cursor. The
 * Add methods write raw bytes. The AddValue methods first write a one-byte type tag from
 * Constants, which GetValue reads back to pick the matching decoder. Readers given index -1 read
 * at m_nPos and advance it; readers given an explicit index read there and leave m_nPos alone.
 */
using System;
using System.Text;

namespace StADOSvr.Miscellaneous{

	public class StBuffer
	{
		const int INITIAL_BUFFER_SIZE = 2048;

		private byte[] m_Buffer = new byte[INITIAL_BUFFER_SIZE];
		private int m_nBufferLen = INITIAL_BUFFER_SIZE;
		private int m_nUsedSize = 0;		
		private int m_nPos = 0;		// actual pos while reading all data...

		public StBuffer()
		{
		}

		public int Length
		{
			get 
			{
				return m_nUsedSize;
			}
		}

		/// <summary>
		/// Returns the whole backing array, which is usually longer than Length; only the first
		/// Length bytes hold data.
		/// </summary>
		public byte[] Data
		{
			get {
				return m_Buffer;
			}
		}

		/// <summary>
		/// Marks the buffer empty and rewinds reading without clearing or shrinking the array.
		/// </summary>
		public void Reset()
		{
			m_nUsedSize = 0;
			m_nPos = 0;
		}

		public void SetPos(int pos)
		{
			m_nPos = pos;
		}

		/// <summary>
		/// Grows to the larger of the request and double the current size, then copies the old
		/// contents; a full 2048-byte buffer asked for 2049 becomes 4096 bytes.
		/// </summary>
		public void EnsureCapacity(int newSize)
		{
			if (newSize <= m_nBufferLen)
			{
				return;
			}
			byte[] newBuffer = m_Buffer;
			
			m_Buffer = new byte[Math.Max(newSize, m_nBufferLen*2)];
			Array.Copy(newBuffer, 0, m_Buffer, 0, m_nBufferLen);
			m_nBufferLen = m_Buffer.Length;
		}

		public void Add(byte data)
		{
			EnsureCapacity(m_nUsedSize + 1);
			m_Buffer[m_nUsedSize] = data;
			m_nUsedSize++;
		}

		public void Add(short data)
		{
			EnsureCapacity(m_nUsedSize + 2);
			byte[] dataBytes = BitConverter.GetBytes(data);
			Array.Copy(dataBytes, 0, m_Buffer, m_nUsedSize, 2);
			m_nUsedSize += 2;
		}

		public void Add(char data)
		{
			EnsureCapacity(m_nUsedSize + 2);
			byte[] dataBytes = BitConverter.GetBytes(data);
			Array.Copy(dataBytes, 0, m_Buffer, m_nUsedSize, 2);
			m_nUsedSize += 2;
		}

		public void Add(byte[] data, int bytes)
		{
			EnsureCapacity(m_nUsedSize + bytes);
			Array.Copy(data, 0, m_Buffer, m_nUsedSize, bytes);
			m_nUsedSize+= bytes;
		}

		public void Add(bool data)
		{
			EnsureCapacity(m_nUsedSize + 1);
			m_Buffer[m_nUsedSize] = (byte)(data ? 1 : 0);
			m_nUsedSize++;
		}

		public void AddValue(bool data)
		{
			Add(Constants.TYPE_BOOL);
			Add(data);
		}

		/// <summary>
		/// Dispatches on the runtime type. Short and long go through Convert.ToInt32, which throws
		/// OverflowException for a long outside the int range. Float widens to double and null
		/// becomes the null tag. Every other type, such as byte or decimal, is sent as its ToString
		/// text under the string tag.
		/// </summary>
		public void AddValue(object data)
		{			
			if (data == null) {
				Add(Constants.TYPE_NULL);
				return;
			}
			if (data is int) {
				AddValue((int)data);
				return;
			}
			if (data is double) {
				AddValue((double)data);
				return;
			}
			if (data is DateTime) {
				AddValue((DateTime)data);
				return;
			}
			if (data is TimeSpan) {
				AddValue((TimeSpan)data);
				return;
			}
			if (data is bool) {
				AddValue((bool)data);
				return;
			}
			if (data is short || data is int || data is long || data is IntPtr) {
				AddValue(Convert.ToInt32(data));
				return;
			}
			if (data is float) {
				AddValue(Convert.ToDouble(data));
				return;
			}						
			AddValue(data.ToString());			
		}

		/// <summary>
		/// Overwrites four bytes at pos; pos must already lie below the used size or ValidateIndex
		/// throws.
		/// </summary>
		public void SetAt(int pos, int data)
		{
			ValidateIndex(pos);
			byte[] dataBytes = BitConverter.GetBytes(data);
			Array.Copy(dataBytes, 0, m_Buffer, pos, 4);						
		}

		/// <summary>
		/// Rewrites a tagged int (five bytes) at pos by moving the write cursor there and back, so
		/// Length is unchanged; a pos at or past the end is ignored.
		/// </summary>
		public void SetValueAt(int pos, int data)
		{
			if (pos >= m_nUsedSize)
				return;
			
			// Save actual used size...
			int used = m_nUsedSize;			
			m_nUsedSize = pos;		// adding in a middle of a buffer...
			AddValue(data);			
			m_nUsedSize = used;		// restore the used size
		}

		/// <summary>
		/// The used size is raised before SetAt so that its index check accepts the new slot.
		/// </summary>
		public void Add(int data)
		{			
			EnsureCapacity(m_nUsedSize + 4);			
			int usedSize = m_nUsedSize;
			m_nUsedSize += 4;			
			SetAt(usedSize, data);			
		}

		public void AddValue(int data)
		{
			Add(Constants.TYPE_INTEGER);			
			Add(data);
		}

		public void Add(double data)
		{						
			EnsureCapacity(m_nUsedSize + 8);
			
			byte[] dataBytes = BitConverter.GetBytes(data);
			Array.Copy(dataBytes, 0, m_Buffer, m_nUsedSize, 8);						
			m_nUsedSize += 8;
		}

		/// <summary>
		/// A timestamp payload is nine bytes: two for the year, one each for month, day, hour,
		/// minute and second, and two for milliseconds.
		/// </summary>
		public void Add(DateTime dt)
		{
			Add((short)dt.Year);
			Add((byte)dt.Month);
			Add((byte)dt.Day);
			Add((byte)dt.Hour);
			Add((byte)dt.Minute);
			Add((byte)dt.Second);
			Add((short)dt.Millisecond);
		}

		public void AddValue(DateTime dt)
		{
			Add(Constants.TYPE_TIMESTAMP);
			Add(dt);
		}

		/// <summary>
		/// Uses the timestamp layout with year 0x3FFF, which GetTimeStamp decodes as a TimeSpan,
		/// and fills month and day with 0xFF. Only hours, minutes, seconds and milliseconds are
		/// stored, not days.
		/// </summary>
		public void Add(TimeSpan ts)
		{			
			// TimeStamp
			Add((short)0x3FFF);

			// Not used
			Add((byte)0xFF);
			Add((byte)0xFF);

			// Store
			Add((byte)ts.Hours);
			Add((byte)ts.Minutes);
			Add((byte)ts.Seconds);
			Add((short)ts.Milliseconds);
		}

		public void AddValue(TimeSpan ts)
		{
			Add(Constants.TYPE_TIMESTAMP);
			Add(ts);
		}

		public void AddValue(double data)
		{
			Add(Constants.TYPE_REAL);
			Add(data);
		}

		/// <summary>
		/// Length is a 16-bit count of UTF-16 chars, two bytes each: "abc" takes 2 + 6 = 8 bytes,
		/// or 9 with the tag. A string longer than 32767 chars throws OverflowException.
		/// </summary>
		public void Add(string data)
		{			
			char[] buf = data.ToCharArray();
			short len = checked((short)buf.Length);

			EnsureCapacity(len * 2);
			Add(len);

			for (int i=0;i<len;i++)			
				Add(buf[i]);			
		}

		public void AddValue(string data)
		{						
			Add(Constants.TYPE_STRING);
			Add(data);
		}

		private void ValidateIndex(int index)
		{		
			if (index >= m_nUsedSize)
				throw new Exception("MyBuffer: Invalid index: " + index.ToString());
		}

		/// <summary>
		/// Rejects a negative count, or one larger than the unread bytes, before an array is
		/// allocated; with 10 bytes used and the cursor at 4, a count of 7 throws.
		/// </summary>
		private void ValidateCount(int count)
		{
			// every value stored in the buffer takes at least one byte
			if (count < 0 || (count > 0 && count > m_nUsedSize - m_nPos))
				throw new Exception("MyBuffer: Invalid count: " + count.ToString());
		}

		private void IncrementPos(int index, int increment)
		{
			if (index<0)	// use internal Pos
				m_nPos += increment;			
		}

		/// <summary>
		/// Resolves -1 to the cursor; the resolved index must be below the used size.
		/// </summary>
		private int GetIndex(int index)
		{
			// default is actual pos...
			int realIndex = (index < 0) ? m_nPos : index;
			ValidateIndex(realIndex);		// if not valid throw an exception..
			return realIndex;
		}

		public int GetInt32(int index)
		{			
			int realIdx = GetIndex(index);			
			int res = BitConverter.ToInt32(m_Buffer, realIdx);
			IncrementPos(index, 4);
			return res;
		}

		public int GetInt32()
		{
			return GetInt32(-1);
		}

		public char GetChar(int index)
		{			
			int realIdx = GetIndex(index);			
			char res = BitConverter.ToChar(m_Buffer, realIdx);
			IncrementPos(index, 2);
			return res;
		}

		public char GetChar()
		{
			return GetChar(-1);
		}

		public short GetInt16(int index)
		{			
			int realIdx = GetIndex(index);			
			short res = BitConverter.ToInt16(m_Buffer, realIdx);
			IncrementPos(index, 2);
			return res;
		}
		
		public short GetInt16()
		{
			return GetInt16(-1);
		}

		public byte GetByte(int index)
		{
			int realIdx = GetIndex(index);
			byte res = m_Buffer[realIdx];			
			IncrementPos(index, 1);
			return res;
		}

		public byte GetByte()
		{			
			return GetByte(-1);
		}

		/// <summary>
		/// Reads the 16-bit length, then that many two-byte chars, so the cursor advances by 2 +
		/// 2·len bytes.
		/// </summary>
		public string GetString()
		{
			short len = GetInt16();									
			ValidateCount(len);
			char[] data = new char[len];
			for (int i=0;i<len;i++) {				
				data[i] = GetChar();
			}
			string str = new string(data);			
			return str;
		}

		/// <summary>
		/// A year of 0x3FFE decodes to null and 0x3FFF to a TimeSpan; any other year builds a
		/// DateTime, which throws if the fields are out of range.
		/// </summary>
		public object GetTimeStamp()
		{
			short year = GetInt16();
			byte month = GetByte();
			byte day = GetByte();
			byte hour = GetByte();
			byte minute = GetByte();
			byte second = GetByte();
			short ms = GetInt16();

			if (year == 0x3FFE)
				return null;

			if (year == 0x3FFF)		// it's a TimeSpan
				return new TimeSpan(0, hour, minute, second, ms);
			return new DateTime(year, month, day, hour, minute, second, ms);			
		}

		public double GetReal(int index)
		{
			int realIdx = GetIndex(index);			
			double res = BitConverter.ToDouble(m_Buffer, realIdx);
			IncrementPos(index, 8);
			return res;
		}

		public double GetReal()
		{
			return GetReal(-1);			
		}

		/// <summary>
		/// Reads a tag and its payload. A null tag gives DBNull.Value, while an unknown tag
		/// restores the cursor and returns null. With index -1 the cursor ends after the value;
		/// otherwise it is put back where it was.
		/// </summary>
		public object GetValue(int index)
		{
			// Save old position
			int oldPos = m_nPos;
			m_nPos = GetIndex(index);

			object res = null;
			byte type = GetByte();
			switch (type) {
				case Constants.TYPE_BOOL:
					res = (GetByte() == 0) ? false : true;
					break;
				case Constants.TYPE_INTEGER:
					res = GetInt32();					
					break;
				case Constants.TYPE_STRING:
					res = GetString();
					break;
				case Constants.TYPE_TIMESTAMP:
					res = GetTimeStamp();
					break;
				case Constants.TYPE_REAL:
					res = GetReal();
					break;
				case Constants.TYPE_NULL:
					res = DBNull.Value;
					break;
				default:					
					SetPos(oldPos);
					return null;
			}

			if (index != -1)	// restore the old position
				SetPos(oldPos);
			return res;
		}

		public object GetValue()
		{
			return GetValue(-1);
		}

		public int [] GetIntArray()
		{
			return GetIntArray(-1);
		}

		/// <summary>
		/// With -1, the element count is first read as a tagged int; each element must then be a
		/// tagged int or the cast throws InvalidCastException.
		/// </summary>
		public int [] GetIntArray(int values)
		{
			if (values == -1)
				values = (int)GetValue();						

			ValidateCount(values);
			int [] res = new int[values];
			for (int i=0;i<values;i++) 
				res[i] = (int)GetValue();				
			return res;
		}

		public string [] GetStringArray()
		{
			return GetStringArray(-1);
		}

		public string [] GetStringArray(int values)
		{
			if (values == -1)
				values = (int)GetValue();						

			ValidateCount(values);
			string [] res = new string[values];
			for (int i=0;i<values;i++) 
				res[i] = (string)GetValue();				
			return res;
		}

		public object [] GetArray()
		{
			return GetArray(-1);
		}

		/// <summary>
		/// Same layout as GetIntArray, but the elements keep whatever type GetValue decodes.
		/// </summary>
		public object [] GetArray(int values)
		{
			if (values == -1)
				values = (int)GetValue();

			ValidateCount(values);
			object [] res = new object[values];
			for (int i=0;i<values;i++) 
				res[i] = GetValue();
			return res;
		}
	}
}
