using System;

namespace JalveVel.Edge
{
	/// <summary>
	/// Attribute for properties which should be set as output variables
	/// if the selector is translated.
	/// </summary>
	[ AttributeUsage ( AttributeTargets.Property, AllowMultiple = false,
		 Inherited = false ) ]
	class OutputAttribute : Attribute
	{
		/// <summary>
		/// Internal, so the attribute can be applied only within this assembly.
		/// </summary>
		internal OutputAttribute () { }
	}
}
