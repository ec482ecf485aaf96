using System;

namespace TorroVia
{
	/// <summary>
	/// Attribute for items which should not be documented.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Parameter)]
	class DoNotDocument : System.Attribute
	{
		/// <summary>
		/// Creates a new <see cref="DoNotDocument"/> object.
		/// </summary>
		public DoNotDocument() : base()
		{}
	}
}
