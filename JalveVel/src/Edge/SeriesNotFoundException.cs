/*
 * Signals a symbol missing from the database and can carry that symbol. Its Message adds a line
 * after the base message, which names the symbol when one was given.
 */
using System;
using JalveVel.Edge;

namespace JalveVel.Edge
{
	[ Serializable ]
	class SeriesNotFoundException : Exception
	{

		public SeriesNotFoundException () { }

		public SeriesNotFoundException ( string message ) : base ( message ) { }

		public SeriesNotFoundException ( string message, Exception innerException ) : base ( message, innerException ) { }

		public SeriesNotFoundException ( string message, string symbol )
			: base ( message )
		{
			Symbol = symbol;
		}

		public SeriesNotFoundException ( string message, Exception innerException, string symbol )
			: base ( message, innerException )
		{
			Symbol = symbol;
		}

		/// <summary>
		/// This is set only by the constructors that take a symbol; otherwise it stays null.
		/// </summary>
		public string Symbol { get; private set; }

		public override string Message
		{
			get
			{
				// A null or empty symbol gets the generic sentence. Both texts are formatted with
				// the current thread's culture.
				if ( string.IsNullOrEmpty ( Symbol ) )
				{
					return string.Format (
						System.Threading.Thread.CurrentThread.CurrentCulture,
						"{0}{1}" +
						"Symbol not found in the database",
						base.Message, Environment.NewLine );
				}
				else
				{
					return string.Format (
						System.Threading.Thread.CurrentThread.CurrentCulture,
						"{0}{1}" +
						"The Symbol {2} was not found in the database",
						base.Message, Environment.NewLine, Symbol );
				}
			}
		}
	}
}
