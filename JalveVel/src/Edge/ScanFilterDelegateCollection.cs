using System.Collections.Generic;

namespace JalveVel.Edge
{
	/// <summary>
	/// Custom collection of ScanFilterDelegates
	/// </summary>
	class ScanFilterDelegateCollection : List< ScanFilterDelegate >
	{
		/// <summary>
		/// Adds nothing to List; it exists to give the collection its own type name.
		/// </summary>
		public ScanFilterDelegateCollection ( ) { }
	}
}
