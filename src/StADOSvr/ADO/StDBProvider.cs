using System;
using System.Data;							// where IDbXXXXX interfaces are
using System.Data.Common;
using StADOSvr.Miscellaneous;

namespace StADOSvr.ADO
{
	/// <summary>
	/// Describes one database back end: the assembly and class names to use, plus the delimiters
	/// and column type keywords that differ between databases.
	/// </summary>
	public class StDBProvider
	{			
		public		string	name;
		public		int		saveMSec;				
		public		string	assembly;				
		public		string	connectionClass;				
		public		string	dataAdapterClass;
		public		string	commandBuilderClass;		
				
		public		string	columnDelimiterPrefix;		// DB-Specific character to delimit columns
		public		string	columnDelimiterSuffix;		// DB-Specific character to delimit columns
		public		string	tableDelimiterPrefix;		// DB-Specific character to delimit tables
		public		string	tableDelimiterSuffix;		// DB-Specific character to delimit tables
				
		public		string	valueString;				// DB-Specific character to delimit strings
		public		string	valueStringPrefix;			// DB-Specific character to delimit strings
		public		bool	valueAddNumber;				// Add number after delimiter

		public		string	boolType;					// DB-Specific column type keywords 
		public		string	integerType;				// DB-Specific column type keywords 
		public		string	realType;					// DB-Specific column type keywords 
		public		string	stringType;					// DB-Specific column type keywords 
		public		string	timeStampType;				// DB-Specific column type keywords 

		public		bool	enableTop;					// Enables TOP in queries		
		public		bool	singleConnection = true;	// Use the same connection to process data

		public StDBProvider(string name)
		{		
			// Names are stored upper-cased, so lookups by name must compare in upper case. A null
			// name throws here.
			this.name = name.ToUpper();
		}		
	}	
}
