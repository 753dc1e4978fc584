/*
 * Carries a search's filters in, its hits out, and a list that gathers the hits. The filters
 * default to empty strings, zero and false, and every hit field is a string. The list wraps an
 * untyped ArrayList, so each read casts back to the result type.
 */
namespace Jaltevo.Plugins.SearchEm
{
	/// <summary>
	/// Summary description for ICQ_Search_Params.
	/// </summary>
	public class ICQ_Search_Params
	{
		public string scity = string.Empty;
		public string sstate = string.Empty;
		public string scompany = string.Empty;
		public string sdepartment = string.Empty;
		public string sposition = string.Empty;
		public string sfirstname = string.Empty;
		public string slastname = string.Empty;
		public string snickname = string.Empty;
		public string semail = string.Empty;
		/// <summary>
		/// Both age bounds default to zero; nothing here keeps the minimum below the maximum.
		/// </summary>
		public ushort uminage = 0;
		public ushort umaxage = 0;
		public byte bytegender = 0;
		public bool bonlsearch = false;
	}

	/// <summary>
	/// Summary description for ICQ_Search_Result.
	/// </summary>
	public class ICQ_Search_Result
	{
		public string sUserUIN = string.Empty;
		public string sNickName = string.Empty;
		public string sFirstName = string.Empty;
		public string sLastName = string.Empty;
		public string sEMail = string.Empty;
		public string sAuthFlag = string.Empty;
		public string sOnStat = string.Empty;
		public string sGender = string.Empty;
		public string sAge = string.Empty;
	}

	/// <summary>
	/// Summary description for ICQ_Search_ResultCollection.
	/// </summary>
	public class ICQ_Search_ResultCollection
	{
		// Indexer
		public ICQ_Search_Result this[ int key ]
		{
			get
			{ 
				// An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the
				// ArrayList.
				return (ICQ_Search_Result)_elems[ key ];
			}
		} 
		
		public int Add(ICQ_Search_Result val)
		{
			_elems.Add(val);
			// Returns the new item's position, so the third Add returns 2, which the indexer then
			// accepts.
			return (_elems.Count-1);
		}
		
		
		
		private System.Collections.ArrayList _elems = new System.Collections.ArrayList();  

		public int Count
		{
			get { return _elems.Count; }
		}

	}
}
