using System.Collections;

namespace CalriNo.CommonLib.Extension
{
	/// <summary>
	/// A list of objects, each stored under an id and shared by every Add of that id: Add(id)
	/// counts one more user of an entry already there, RemoveAt counts one less and drops the
	/// entry with its last user. Callers lock SyncRoot.
	/// </summary>
	public class SharedArrayList
	{
		private class Entry
		{
			public object Value;
			public int Id;
			public int ShareCount;
		}

		private readonly ArrayList m_lstEntries = new ArrayList();

		public object SyncRoot
		{
			get { return m_lstEntries.SyncRoot; }
		}

		public int Count
		{
			get { return m_lstEntries.Count; }
		}

		/// <summary>
		/// A stable id for a text (the same text always gives the same id, in every process).
		/// </summary>
		public static int CalcId(string pstrKey)
		{
			unchecked
			{
				int hash = (int)2166136261;
				foreach (char c in pstrKey)
				{
					hash = (hash ^ c) * 16777619;
				}
				return hash & 0x7FFFFFFF;
			}
		}

		/// <summary>
		/// Shares the entry stored under the id; returns its index, or -1 when there is none.
		/// </summary>
		public int Add(int piId)
		{
			int index = IndexOf(piId);
			if (index != -1)
			{
				((Entry)m_lstEntries[index]).ShareCount++;
			}
			return index;
		}

		public int Add(object poValue, int piId)
		{
			Entry entry = new Entry();
			entry.Value = poValue;
			entry.Id = piId;
			entry.ShareCount = 1;
			return m_lstEntries.Add(entry);
		}

		public int IndexOf(int piId)
		{
			for (int i = 0; i < m_lstEntries.Count; i++)
			{
				if (((Entry)m_lstEntries[i]).Id == piId)
					return i;
			}
			return -1;
		}

		public int ShareCountAt(int piIndex)
		{
			return ((Entry)m_lstEntries[piIndex]).ShareCount;
		}

		public object this[int piIndex]
		{
			get { return ((Entry)m_lstEntries[piIndex]).Value; }
		}

		public void RemoveAt(int piIndex)
		{
			Entry entry = (Entry)m_lstEntries[piIndex];
			if (--entry.ShareCount <= 0)
			{
				m_lstEntries.RemoveAt(piIndex);
			}
		}
	}
}
